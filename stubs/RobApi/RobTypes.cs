// Stand-in for the robot controller's client API (not the real library): enums, positions, results, symbols and search properties.
using System;
using System.Collections.Generic;

namespace RobotStudio.Services.RobApi
{
    [Flags]
    public enum RobSymbolType
    {
        Task = 0x1, Module = 0x2, Constant = 0x4, Persistent = 0x8, Variable = 0x10, Function = 0x20, Procedure = 0x40,
        Trap = 0x80, Atomic = 0x100, Record = 0x200, Alias = 0x400, Parameter = 0x800, RecordComponent = 0x1000,
        All = 0x1FFF,
        CONST = Constant, PERS = Persistent, VAR = Variable, FUNCTION = Function, PROCEDURE = Procedure, TRAP = Trap,
        RECORD = Record, ALIAS = Alias, PARAMETER = Parameter, ELEMENT = RecordComponent, DATATYPE = Atomic,
        DATADECL = Constant | Persistent | Variable
    }

    public enum RobClassificationKey
    {
        None = 0, System, Local, CommonInstructions, CommonFunctionsAndProcedures, CommonMotionSettings,
        CommonMotionSettingsGeneralPositionSpecificInstructions, CommonMotionInstructions,
        CommonMotionFunctionsAndTaskExecutingInstructions, CommonInputOutputInstructions,
        CommonCommunicationAndErrorhandlingInstructions, CommonInteractionInstructions, CommonErrorHandlingInstructions,
        CommonSystemInstructions, CommonMathInstructions, AdvancedMotionSettings,
        AdvancedMotionSettingsGeneralPositionSpecificInstructions, AdvancedMotionInstructions,
        AdvancedMotionFunctionsAndTaskExecutingInstructions, AdvancedExternalComputerCommunicationInstructions,
        MultitaskingInstructions, RobData, ServiceRoutines
    }

    [Flags]
    public enum RobSymbolTransferMode { In = 1, InOut = 2, Pers = 4, Var = 8 }
    public enum RobSymbolValueType { Value = 0, Hardware }
    public enum RobSymbolStorage { }
    [Flags]
    public enum RobModuleAttributes { None = 0, UserModule = 1, SystemModule = 2 }
    public enum RobApiHResult { ObjectNotFound = 1, InvalidArgument, RapidSymbolNotFound, AccInAuto, BreakpointsAreNotSupported }
    public enum RobSymbolSearchMethod { Regex = 1, SpecifiedSymbolOnly }
    public enum RobControllerState { Ready = 0, Error }
    public enum RobControllerOperatingMode { Manual = 0, Auto }
    public enum RobControllerExecutionState { Stopped = 0, Running }
    public enum RobExecutionState { Stopped = 0, Running }
    public enum RobExecutionMode { Continuous = 0 }
    public enum RobTaskSelectionState { NotSelected = 0, Selected }
    public enum RobTaskType { Normal = 0, Motion }
    public enum RobMastershipResource { Edit, Rapid }
    public enum RobRegainMode { NoRegain }
    public enum RobStopMode { Stop }
    public enum RobRapidChangeType { ProgramChanged, ModuleFileLoaded, ModuleFileUnloaded, ModuleChanged }
    public enum RobRapidObjectListType { DeclarationsBlock }
    public enum RobReplaceMode { Start, End, Range, InsertAfter }
    public enum RobQueryMode { None, False }

    // 1-based line and column; the default (0,0) means "empty".
    public struct RobPos
    {
        public RobPos(int line, int column) { Line = line; Column = column; }
        public int Line { get; }
        public int Column { get; }
    }

    // The end position is inclusive.
    public class RobPosExt
    {
        public RobPosExt(RobPos start, RobPos end) { StartPos = start; EndPos = end; }
        public RobPos StartPos { get; set; }
        public RobPos EndPos { get; set; }
    }

    public class RobPCP
    {
        public string ModuleName { get; set; }
        public RobPosExt Range { get; set; }
    }

    public class RobSetTextResult
    {
        public string NewModuleName { get; set; }
        public int ChangeCount { get; set; }
    }

    public class RobRapidChangeData
    {
        public string TaskName { get; set; }
        public string ModuleName { get; set; }
        public RobRapidChangeType ChangeType { get; set; }
    }

    public class RobObjectListExtents
    {
        public RobPosExt Range { get; set; }
        public RobPosExt LastObject { get; set; }
    }

    public class RobApiException : Exception
    {
        public RobApiException(RobApiHResult hr, string message = null) : base(message ?? hr.ToString()) { RobHResult = hr; }
        public RobApiHResult RobHResult { get; }
    }

    public class RobControllerInfo
    {
        public RobControllerInfo(string systemId, Version robotWareVersion) { SystemId = systemId; RobotWareVersion = robotWareVersion; }
        public string SystemId { get; }
        public Version RobotWareVersion { get; }
    }

    public class RobTaskProperties
    {
        public RobTaskType Type { get; set; }
    }

    public class RobTaskPanelItem
    {
        public string Name { get; set; }
        public RobTaskSelectionState State { get; set; }
        public bool IsMotionTask { get; set; }
    }

    // Symbols: equal when Type and Url (ignoring case) are equal. Searches hand out copies.
    public abstract class RobSymbol
    {
        public string Url { get; set; } = "";
        public string Name { get; set; } = "";
        public abstract RobSymbolType Type { get; }
        public RobClassificationKey ClassificationKey { get; set; }
        internal RobSymbol Copy() => (RobSymbol)MemberwiseClone();
        public override bool Equals(object obj) => obj is RobSymbol s && s.Type == Type && string.Equals(s.Url, Url, StringComparison.OrdinalIgnoreCase);
        public override int GetHashCode() => HashCode.Combine(Type, StringComparer.OrdinalIgnoreCase.GetHashCode(Url ?? ""));
    }

    public class RobSymbolTask : RobSymbol { public override RobSymbolType Type => RobSymbolType.Task; }
    public class RobSymbolModule : RobSymbol { public override RobSymbolType Type => RobSymbolType.Module; }

    public abstract class RobSymbolDataDeclaration : RobSymbol
    {
        public string DataType { get; set; } = "";
        public string TypeUrl { get; set; } = "";
        public RobSymbolStorage Storage { get; set; }
        public int[] Dimensions { get; set; } = new int[0];
        public bool Local { get; set; }
    }

    public class RobSymbolConstant : RobSymbolDataDeclaration { public override RobSymbolType Type => RobSymbolType.Constant; }
    public class RobSymbolVariable : RobSymbolDataDeclaration { public override RobSymbolType Type => RobSymbolType.Variable; }
    public class RobSymbolPersistent : RobSymbolDataDeclaration
    {
        public override RobSymbolType Type => RobSymbolType.Persistent;
        public bool TaskPers { get; set; }
    }

    public class RobSymbolFunction : RobSymbol
    {
        public override RobSymbolType Type => RobSymbolType.Function;
        public string DataType { get; set; } = "";
        public string TypeUrl { get; set; } = "";
        public RobSymbolStorage Storage { get; set; }
        public bool Local { get; set; }
    }

    public class RobSymbolProcedure : RobSymbol
    {
        public override RobSymbolType Type => RobSymbolType.Procedure;
        public RobSymbolStorage Storage { get; set; }
        public bool Local { get; set; }
    }

    public class RobSymbolTrap : RobSymbol
    {
        public override RobSymbolType Type => RobSymbolType.Trap;
        public RobSymbolStorage Storage { get; set; }
        public bool Local { get; set; }
    }

    public class RobSymbolAtomic : RobSymbol
    {
        public override RobSymbolType Type => RobSymbolType.Atomic;
        public string DataType { get; set; } = "";
        public RobSymbolValueType ValueType { get; set; }
        public RobSymbolStorage Storage { get; set; }
    }

    public class RobSymbolRecord : RobSymbol
    {
        public override RobSymbolType Type => RobSymbolType.Record;
        public RobSymbolValueType ValueType { get; set; }
        public RobSymbolStorage Storage { get; set; }
        public bool Local { get; set; }
    }

    public class RobSymbolAlias : RobSymbol
    {
        public override RobSymbolType Type => RobSymbolType.Alias;
        public string DataType { get; set; } = "";
        public string TypeUrl { get; set; } = "";
        public bool Local { get; set; }
    }

    // Url = <record url>/<name>.
    public class RobSymbolRecordComponent : RobSymbol
    {
        public override RobSymbolType Type => RobSymbolType.RecordComponent;
        public string DataType { get; set; } = "";
        public string TypeUrl { get; set; } = "";
        public int ComponentNum { get; set; }
    }

    // Url = <routine url>/<name>.
    public class RobSymbolParameter : RobSymbol
    {
        public override RobSymbolType Type => RobSymbolType.Parameter;
        public string DataType { get; set; } = "";
        public string TypeUrl { get; set; } = "";
        public bool Required { get; set; }
        public int ParameterNum { get; set; }
        public int AltParameterNum { get; set; }
        public RobSymbolTransferMode Mode { get; set; }
        public int NumDimensions { get; set; }
    }

    public class RobSymbolSearchProperties
    {
        public RobSymbolSearchProperties() { }
        public RobSymbolSearchProperties(RobSymbolType types, RobSymbolSearchMethod method) { SymbolTypes = types; Method = method; }
        public RobSymbolSearchMethod Method { get; set; }
        public string BlockUrl { get; set; }
        public string Url { get; set; }
        public bool Recursive { get; set; }
        public RobSymbolType SymbolTypes { get; set; } = RobSymbolType.All;
        public RobClassificationKey ClassificationKey { get; set; }
        public string RegEx { get; set; }
        public bool NoShared { get; set; }
    }
}

namespace RobotStudio.Services.RobApi.Internal
{
    // GetHashCode is constant so that Distinct/Union always ask the lambda.
    public class LambdaComparer<T> : IEqualityComparer<T>
    {
        private readonly Func<T, T, bool> _equals;
        public LambdaComparer(Func<T, T, bool> equals) { _equals = equals; }
        public bool Equals(T x, T y) => _equals(x, y);
        public int GetHashCode(T obj) => 0;
    }
}
