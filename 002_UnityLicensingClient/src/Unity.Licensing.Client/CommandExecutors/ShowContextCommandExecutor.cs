/*
 * Prints every key and value from the context provider's dump as a two-column table with
 * right-aligned keys. It runs inside a ShowContext analytics span that is always marked
 * successful.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.EntitlementContext;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Unity.Licensing.Client.CommandExecutors
{
    internal class ShowContextCommandExecutor : IExecutor
    {
        private readonly TextWriter m_Output;
        private readonly IContextProvider m_ContextProvider;

        public ShowContextCommandExecutor(
            TextWriter output, 
            IContextProvider contextProvider)
        {
            m_Output = output;
            m_ContextProvider = contextProvider;
        }

        public Task<ExitCode> RunAsync()
        {
            using (var activity = LicensingClientAnalytics.ClientCliCommandSpan("ShowContext"))
            {
                DisplayContext(m_ContextProvider);
                activity.SetIsSuccess(true);

                return Task.FromResult(ExitCode.Success);
            }
        }

        void DisplayContext(IContextProvider contextProvider)
        {
            var contextMap = contextProvider.Dump();
            var str = new StringBuilder();
            str.AppendLine($"Using {contextMap.Count} context values:");

            // The longest key sets the pad width. PadLeft right-aligns each key, so with a width
            // of 10 a three-letter key gets seven leading spaces.
            var keyPad = contextMap.Keys.Max(k => k.Length);
            
            foreach (var keyValuePair in contextMap)
                str.AppendLine($"\t{keyValuePair.Key.PadLeft(keyPad, ' ')}\t{keyValuePair.Value}");

            str.AppendLine();
            // The table is built in one StringBuilder and written with a single Write call, ending
            // in a blank line.
            m_Output.Write(str.ToString());
        }
    }
}
