namespace CoreWCF.Channels
{
    /// <summary>
    /// How a service endpoint talks to its callers.
    /// </summary>
    public abstract class Binding
    {
    }
}
