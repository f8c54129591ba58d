namespace SolneNix
{
    static class Input
    {
        // The server's name for the Windows key.
        public const string WinKeyAlias = "cmd";
    }
}
