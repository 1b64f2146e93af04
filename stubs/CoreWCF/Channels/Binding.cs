// Stand-in for CoreWCF.Channels.Binding, part of the CoreWCF stand-in
// (Configuration/ServiceModelExtensions.cs): CoreWCF is not served here.
namespace CoreWCF.Channels
{
    /// <summary>
    /// How a service endpoint talks to its callers.
    /// </summary>
    public abstract class Binding
    {
    }
}
