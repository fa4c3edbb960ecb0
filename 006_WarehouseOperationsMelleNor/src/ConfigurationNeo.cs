using System.Linq;
using ValtaTro.Addins;
using Warehouse.Business;
using Warehouse.Business.Operations;
using Warehouse.Data;

namespace Warehouse.OperationsMelleNor
{
    /// <summary>
    /// Where the operations of this add-in reach their data: a <see cref="DataProviderNeo"/> over the
    /// provider the program is connected to, made again whenever that provider changes. The first
    /// time, the add-in's operation types are registered with the core.
    /// </summary>
    public static class ConfigurationNeo
    {
        static IDataAccessNeo extender;
        static bool registered;

        public static IDataAccessNeo DataProviderExtender
        {
            get
            {
                var provider = BusinessDomain.DataAccessProvider;
                if (provider == null)
                    return extender;
                if (extender == null || extender.Provider != provider)
                    extender = new DataProviderNeo { Provider = provider };
                RegisterOperations();
                return extender;
            }
            set => extender = value;
        }

        /// <summary>Registers how each operation type of the add-in is read back by number and on hold.</summary>
        static void RegisterOperations()
        {
            if (registered)
                return;
            registered = true;
            foreach (var operation in AddinManager.GetExtensionObjects<IAdditionalOperation>("/Warehouse/Business/Operations", new[] { typeof(ConfigurationNeo).Assembly }))
            {
                Operation.GetByIdHandlers[operation.Type] = operation.GetByOperationId;
                Operation.GetPendingHandlers[operation.Type] = operation.GetPendingOperation;
            }
        }
    }
}
