/*
 * Defines what each implementation under this extension-point path supplies: an operation type, a
 * save flag and a work page.
 */
using System;
using ValtaTro.Addins;
using Warehouse.Data;

namespace Warehouse.OperationsMelleNor
{
    [TypeExtensionPoint("/Warehouse/OperationsNeo/Transformation")]
    public interface ITransformation
    {
        OperationType OperationType { get; }
        Boolean Save { get; }
        /// <summary>
        /// Typed as Object, so callers must cast the page themselves.
        /// </summary>
        Object GetWorkPage();
    }
}
