/*
 * Defines the Oracle provider's feature set as a single flags value passed to the shared
 * capabilities base class.
 */
using MelraFen.Abstractions;
using MelraFen.Core.Providers;

namespace MelraFen.Providers.Oracle
{
    public sealed class OracleProviderCapabilities : ProviderCapabilitiesBase
    {
        /// <summary>
        /// Single shared instance; the private constructor keeps other code from creating more.
        /// </summary>
        public static OracleProviderCapabilities Instance { get; } = new();

        private OracleProviderCapabilities() : base(OracleFeatures)
        {
        }

        /// <summary>
        /// The features are combined with bitwise OR, so this one constant carries every listed
        /// flag; editing the list changes what the base class receives.
        /// </summary>
        private const DbFeature OracleFeatures =
              DbFeature.ConnectionStringBuilder
            | DbFeature.ScriptBuilder
            | DbFeature.BulkMutationGenerator
            | DbFeature.SortOrderScriptBuilder
            | DbFeature.ClobHandling
            | DbFeature.KeyedRecordAccessExecutor
            | DbFeature.KeyedRecordAccessChangeSetExecutor
            | DbFeature.BulkMutationExecutor
            | DbFeature.KeyedMutationGenerator
            | DbFeature.DataTypeReader
            | DbFeature.ScalarQueryExecutor
            | DbFeature.SequenceValueExecutor
            | DbFeature.SqlStatementCompiler
            | DbFeature.ScriptDiagnostics;
    }
}
