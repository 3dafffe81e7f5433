using System.Collections.Generic;
using RobotStudio.Services.RobApi;

namespace RobotStudio.Services.Rapid.Language
{
    /// <summary>
    /// A RAPID symbol. Symbols are compared by reference; the class name without the "RapidSymbol"
    /// prefix is the element name written by RapidSymbolPersist, so the names are part of that format.
    /// </summary>
    public abstract class RapidSymbol
    {
        public string Name { get; set; }

        public RapidUrl Url { get; set; }

        /// <summary>
        /// The URL of the scope the name is declared in: /RAPID, the task, the module (LOCAL),
        /// the routine, a FOR statement or a record.
        /// </summary>
        public RapidUrl ScopeUrl { get; set; }

        /// <summary>
        /// The id of the document that declares the symbol; the module name for controller symbols.
        /// </summary>
        public string ModuleDocumentId { get; set; }

        /// <summary>
        /// 0-based line of the declaring node.
        /// </summary>
        public int SourceLine { get; set; }

        /// <summary>
        /// Resolves a type name from this symbol's own URL outward, one step (an alias is not followed).
        /// </summary>
        protected RapidSymbolDataType FindType(string dataType, RapidSymbolTable table)
        {
            if (string.IsNullOrEmpty(dataType) || table == null)
                return null;
            return table.FindSymbolFromLocation(dataType, Url, null) as RapidSymbolDataType;
        }
    }

    public interface IRapidSymbolWithDataType
    {
        RapidSymbolDataType FindDataType(RapidSymbolTable table);
    }

    public enum RapidSymbolDataDeclarationKind
    {
        Unknown = 0,
        Var,
        Const,
        Pers,
        TaskPers,
        TaskVar,
        Parameter,
        // Names used by the controller symbol conversion; they equal Pers and TaskPers.
        Persistent = Pers,
        TaskPersistent = TaskPers,
    }

    public class RapidSymbolModule : RapidSymbol
    {
    }

    public abstract class RapidSymbolRoutine : RapidSymbol
    {
        public bool Local { get; set; }

        public RobClassificationKey ClassificationKey { get; set; }

        /// <summary>
        /// Ordered by ParameterNum; alternatives share a number and keep their declaration order.
        /// </summary>
        public List<RapidSymbolParameter> Parameters { get; set; } = new List<RapidSymbolParameter>();
    }

    public class RapidSymbolProcedure : RapidSymbolRoutine
    {
    }

    public class RapidSymbolFunction : RapidSymbolRoutine, IRapidSymbolWithDataType
    {
        /// <summary>
        /// Name of the return type.
        /// </summary>
        public string DataType { get; set; }

        public RapidSymbolDataType FindDataType(RapidSymbolTable table)
        {
            return FindType(DataType, table);
        }
    }

    public class RapidSymbolTrap : RapidSymbolRoutine
    {
    }

    public abstract class RapidSymbolDataType : RapidSymbol
    {
        public RobSymbolValueType ValueType { get; set; }
    }

    public class RapidSymbolAtomicType : RapidSymbolDataType, IRapidSymbolWithDataType
    {
        /// <summary>
        /// Underlying type of a hardware type (e.g. a signal); may be null or empty.
        /// </summary>
        public string DataType { get; set; }

        public RapidSymbolDataType FindDataType(RapidSymbolTable table)
        {
            return FindType(DataType, table);
        }
    }

    public class RapidSymbolRecordType : RapidSymbolDataType
    {
        public bool Local { get; set; }

        public List<RapidSymbolRecordComponent> Components { get; set; } = new List<RapidSymbolRecordComponent>();
    }

    public class RapidSymbolAlias : RapidSymbolDataType, IRapidSymbolWithDataType
    {
        /// <summary>
        /// Name of the aliased type.
        /// </summary>
        public string DataType { get; set; }

        public bool Local { get; set; }

        public RapidSymbolDataType FindDataType(RapidSymbolTable table)
        {
            return FindType(DataType, table);
        }
    }

    public class RapidSymbolDataDeclaration : RapidSymbol, IRapidSymbolWithDataType
    {
        public RapidSymbolDataDeclarationKind Kind { get; set; }

        public string DataType { get; set; }

        /// <summary>
        /// 0 for a scalar.
        /// </summary>
        public int NumDimensions { get; set; }

        public bool Local { get; set; }

        public RapidSymbolDataType FindDataType(RapidSymbolTable table)
        {
            return FindType(DataType, table);
        }
    }

    public class RapidSymbolParameter : RapidSymbolDataDeclaration
    {
        public bool Required { get; set; }

        /// <summary>
        /// 1-based; alternatives of one optional group share the number.
        /// </summary>
        public int ParameterNum { get; set; }

        public RobSymbolTransferMode TransferMode { get; set; }
    }

    public class RapidSymbolRecordComponent : RapidSymbol, IRapidSymbolWithDataType
    {
        public string DataType { get; set; }

        public RapidSymbolRecordType RecordType { get; set; }

        public RapidSymbolDataType FindDataType(RapidSymbolTable table)
        {
            return FindType(DataType, table);
        }
    }

    public class RapidSymbolFor : RapidSymbol
    {
    }

    public class RapidSymbolLabel : RapidSymbol
    {
    }
}
