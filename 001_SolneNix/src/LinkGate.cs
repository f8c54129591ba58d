namespace SolneNix
{
    static class LinkGate
    {
        // Refusals in a row answered by dialling again before the link is given up on.
        public const int MaxRaceRefusals = 2;

        // A link is protocol traffic only after it is open; until then only the two
        // hello frames may go out, so the handshake itself is never withheld.
        public static bool CanSend(bool linkOpen, string type)
        {
            // Only "seal_hello" and "hello" may go out before the link is open.
            return linkOpen || type == "seal_hello" || type == "hello";
        }

        // Dialling again sends the same key, so it only helps while a startup race is
        // still pending; without a key there is nothing to race with, and repeated
        // refusals in a row are not a race either — either way, reset.
        public static On4426 Refused(bool hadKey, int refusedInRow)
        {
            // With MaxRaceRefusals at 2, a count of 0 or 1 dials again and 2 or more resets.
            if (!hadKey || refusedInRow >= MaxRaceRefusals) return On4426.Reset;
            return On4426.Reconnect;
        }
    }
}
