// Stand-in for Unity.Jobs.JobHandle: jobs run at once when scheduled here, so every handle is already complete.
namespace Unity.Jobs
{
    public struct JobHandle
    {
        public void Complete()
        {
        }
    }
}
