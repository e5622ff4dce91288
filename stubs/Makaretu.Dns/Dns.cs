// Stand-in namespace for Makaretu.Dns, which BrabeZa names in a using only (the served package does not restore for net48).
namespace Makaretu.Dns
{
    public static class Placeholder { }
}
