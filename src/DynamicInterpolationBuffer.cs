/*
 * Wraps the generic interpolation buffer with fixed settings: a MinFill of four and jitter bounds
 * of two and five go to the base constructor along with the caller's callbacks and send rate.
 */
using HawkNetworking;

public class DynamicInterpolationBuffer<T> : InterpolationBuffer<T>
{
    private const uint DefaultNetMinJitterBuffer = 2;
    private const uint DefaultNetMaxJitterBuffer = 5;
    private const uint MinFill = 4;

    public DynamicInterpolationBuffer(SendSnapshot sendSnapshot, OnSnapshot onSnapshot, uint netMovementSendRateTick) :
        base(sendSnapshot, onSnapshot, netMovementSendRateTick, MinFill, DefaultNetMinJitterBuffer, DefaultNetMaxJitterBuffer)
    {

    }

    /// <summary>
    /// The three hooks below only defer to the base class behavior.
    /// </summary>
    protected override void OnBufferEmpty()
    {
        base.OnBufferEmpty();
    }

    protected override void OnBufferFull()
    {
        base.OnBufferFull();
    }

    protected override void OnBufferPerfect()
    {
        base.OnBufferPerfect();
    }
}
