namespace Operator.Cassette
{
    // The wording of the prepare round's countdown caption, pure separation from the display.
    internal static class PrepareText
    {
        // The caption for the monitors and the video player, by how many are being waited on.
        // The plural singles out one.
        internal static string For(bool hasFile, int waiting)
        {
            // Without the file the count is ignored.
            if (!hasFile) return "RECEIVING RECORDING...\nPLEASE WAIT";
            if (waiting == 1) return "WAITING FOR 1 PLAYER\nTO RECEIVE RECORDING...";
            if (waiting > 1) return $"WAITING FOR {waiting} PLAYERS\nTO RECEIVE RECORDING...";
            // Zero, or a negative count, falls through to the caption without a number.
            return "WAITING FOR PLAYERS\nTO RECEIVE RECORDING...";
        }
    }
}
