/*
 * Holds one help example's arguments and whether it is main.
 */
namespace DbMgr.Commands;

internal class Example(string[] args, bool main = false)
{
    public string[] Args => args;
    public bool Main => main;
}
