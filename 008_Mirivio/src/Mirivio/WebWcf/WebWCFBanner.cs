/*
 * Colours this component's console banner dark yellow through the hosting banner interface.
 */
using System;

namespace Mirivio.WebWcf;

sealed class WebWCFBanner : Hosting.Banner.IBanner
{
    ConsoleColor Hosting.Banner.IBanner.Color => ConsoleColor.DarkYellow;
}
