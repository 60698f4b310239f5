using System.Collections.Generic;

namespace Operator.Cassette
{
    /// <summary>
    /// What the hosts reported back about one prepare, in file keys so a
    /// recording that rolled on before the answer came back still matches.
    /// </summary>
    internal sealed class PrepareOutcome
    {
        /// <summary>
        /// The lists are kept exactly as passed. Changes the caller makes later show through here.
        /// </summary>
        internal PrepareOutcome(string fileName, List<ulong> ready, List<ulong> gaveUp)
        {
            FileName = fileName;
            Ready = ready;
            GaveUp = gaveUp;
        }

        internal string FileName { get; }

        internal List<ulong> Ready { get; }

        internal List<ulong> GaveUp { get; }
    }
}
