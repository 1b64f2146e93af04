using System;

namespace Mirivio.Hosting.Banner
{
    /// <summary>
    /// The console banner of a program: its colour and, where it has one, its product. The command
    /// app shows the banner of the first class in the program's assembly that implements this.
    /// </summary>
    public interface IBanner
    {
        ConsoleColor Color { get; }

        string Product => null;
    }
}
