/*
 * Pairs parsed command-line options with the strategy chosen for them.
 */
using CommandLine;

namespace EvnoRia
{
    public class RunConfig
    {
        public Options Options;
        public PdfaStrategy Strategy;
    }
}
