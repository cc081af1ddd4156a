/*
 * An IHawkMessage that can also reset its input values.
 */
using HawkNetworking;

public interface IInput : IHawkMessage
{
    void ResetInput();
}
