namespace Mirivio.Net.Business.Idle
{
    /// <summary>
    /// Told of each login at the business server, so that the server's use can be followed.
    /// </summary>
    public interface IIdleMarker
    {
        /// <summary>
        /// Marks a login and returns the number of logins so far.
        /// </summary>
        int MarkLogin();
    }
}
