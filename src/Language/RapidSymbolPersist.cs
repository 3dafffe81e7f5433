/*
 * Converts RAPID symbols to and from XML. ToXml names the element after the symbol's runtime class
 * with the RapidSymbol prefix removed, writes Name, Url and ScopeUrl, then adds kind-specific
 * children through a Write helper. FromXml switches on that element name, builds the symbol
 * through a Read helper and sets the three common fields last. Routines and record types nest
 * their parameters and components as full symbol elements, so both directions recurse through the
 * public methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace RobotStudio.Services.Rapid.Language
{
    public static class RapidSymbolPersist
    {
        public static XElement ToXml(RapidSymbol symbol)
        {
            // For example, RapidSymbolParameter gives "Parameter". A class name shorter than the
            // prefix throws from Substring, and a name the switch does not list ends in
            // NotSupportedException.
            string type = symbol.GetType().Name.Substring("RapidSymbol".Length);
            // Url and ScopeUrl are written from their Url property, and FromXml assigns the
            // element text back to them.
            var elem = new XElement(type, new object[] {
                new XElement("Name", symbol.Name),
                new XElement("Url", symbol.Url.Url),
                new XElement("ScopeUrl", symbol.ScopeUrl.Url),
            });
            switch (type)
            {
                case "Parameter":
                    WriteParameter((RapidSymbolParameter)symbol, elem);
                    break;
                case "Function":
                    WriteFunction((RapidSymbolFunction)symbol, elem);
                    break;
                // Procedures and traps share WriteRoutine; when reading, only the element name
                // tells ReadProcedure from ReadTrap.
                case "Procedure":
                    WriteRoutine((RapidSymbolRoutine)symbol, elem);
                    break;
                case "Trap":
                    WriteRoutine((RapidSymbolRoutine)symbol, elem);
                    break;
                case "DataDeclaration":
                    WriteDataDeclaration((RapidSymbolDataDeclaration)symbol, elem);
                    break;
                case "RecordComponent":
                    WriteRecordComponent((RapidSymbolRecordComponent)symbol, elem);
                    break;
                case "AtomicType":
                    // WriteDataType adds only ValueType, which is the single field ReadAtomicType
                    // reads.
                    WriteDataType((RapidSymbolAtomicType)symbol, elem);
                    break;
                case "RecordType":
                    WriteRecordType((RapidSymbolRecordType)symbol, elem);
                    break;
                case "Alias":
                    WriteAlias((RapidSymbolAlias)symbol, elem);
                    break;
                // For and Label carry nothing beyond the common fields.
                case "For":
                case "Label":
                    break;
                default:
                    throw new NotSupportedException();
            }

            return elem;
        }

        public static RapidSymbol FromXml(XElement elem)
        {
            RapidSymbol symbol;
            switch (elem.Name.ToString())
            {
                case "Parameter":
                    symbol = ReadParameter(elem);
                    break;
                case "Function":
                    symbol = ReadFunction(elem);
                    break;
                case "Procedure":
                    symbol = ReadProcedure(elem);
                    break;
                case "Trap":
                    symbol = ReadTrap(elem);
                    break;
                case "DataDeclaration":
                    symbol = ReadDataDeclaration(elem);
                    break;
                case "AtomicType":
                    symbol = ReadAtomicType(elem);
                    break;
                case "RecordType":
                    symbol = ReadRecordType(elem);
                    break;
                case "Alias":
                    symbol = ReadAlias(elem);
                    break;
                case "RecordComponent":
                    symbol = ReadRecordComponent(elem);
                    break;
                case "For":
                    symbol = ReadFor(elem);
                    break;
                case "Label":
                    symbol = ReadLabel(elem);
                    break;
                default:
                    throw new NotSupportedException();
            }
            // Common fields are set after the specific reader returns; nested parameters and
            // components get theirs through their own FromXml calls. A missing Name, Url or
            // ScopeUrl element makes Element return null and throws here.
            symbol.Name = elem.Element("Name").Value;
            symbol.Url = elem.Element("Url").Value;
            symbol.ScopeUrl = elem.Element("ScopeUrl").Value;

            return symbol;
        }

        /// <summary>
        /// Reads the three values WriteParameter writes. Enum.Parse expects the member name written
        /// by ToString, so renaming a transfer-mode member stops existing XML from loading.
        /// </summary>
        private static RapidSymbol ReadParameter(XElement elem)
        {
            return new RapidSymbolParameter
            {
                Required = bool.Parse(elem.Element("Required").Value),
                ParameterNum = int.Parse(elem.Element("ParameterNum").Value),
                TransferMode = (RobotStudio.Services.RobApi.RobSymbolTransferMode)Enum.Parse(typeof(RobotStudio.Services.RobApi.RobSymbolTransferMode), elem.Element("TransferMode").Value),
            };
        }

        /// <summary>
        /// Shared by all three routine kinds. Each child of Parameters is read with FromXml and
        /// cast, so a child that is not a Parameter element throws InvalidCastException.
        /// </summary>
        private static void ReadRoutine(RapidSymbolRoutine sym, XElement elem)
        {
            sym.Local = bool.Parse(elem.Element("Local").Value);
            sym.ClassificationKey = (RobotStudio.Services.RobApi.RobClassificationKey)Enum.Parse(typeof(RobotStudio.Services.RobApi.RobClassificationKey), elem.Element("ClassificationKey").Value);
            sym.Parameters.AddRange(elem.Element("Parameters").Elements().Select(e => (RapidSymbolParameter)RapidSymbolPersist.FromXml(e)));
        }

        private static RapidSymbol ReadFunction(XElement elem)
        {
            // The return type is read by element name, so its position after the routine fields in
            // the written XML does not matter.
            var func = new RapidSymbolFunction
            {
                DataType = elem.Element("DataType").Value,
            };
            ReadRoutine(func, elem);
            return func;
        }

        private static RapidSymbol ReadProcedure(XElement elem)
        {
            var proc = new RapidSymbolProcedure();
            ReadRoutine(proc, elem);
            return proc;
        }

        private static RapidSymbol ReadTrap(XElement elem)
        {
            var trap = new RapidSymbolTrap();
            ReadRoutine(trap, elem);
            return trap;
        }

        private static RapidSymbol ReadDataDeclaration(XElement elem)
        {
            // Kind goes through Enum.Parse by name. Bool and int values were written in XML form,
            // such as "true", which bool.Parse and int.Parse accept.
            return new RapidSymbolDataDeclaration
            {
                DataType = elem.Element("DataType").Value,
                Kind = (RapidSymbolDataDeclarationKind)Enum.Parse(typeof(RapidSymbolDataDeclarationKind), elem.Element("Kind").Value),
                NumDimensions = int.Parse(elem.Element("NumDimensions").Value),
                Local = bool.Parse(elem.Element("Local").Value),
            };
        }

        private static RapidSymbol ReadRecordComponent(XElement elem)
        {
            return new RapidSymbolRecordComponent
            {
                DataType = elem.Element("DataType").Value,
            };
        }

        private static RapidSymbol ReadAtomicType(XElement elem)
        {
            return new RapidSymbolAtomicType
            {
                ValueType = (RobotStudio.Services.RobApi.RobSymbolValueType)Enum.Parse(typeof(RobotStudio.Services.RobApi.RobSymbolValueType), elem.Element("ValueType").Value),
            };
        }

        private static RapidSymbol ReadRecordType(XElement elem)
        {
            var recType = new RapidSymbolRecordType
            {
                ValueType = (RobotStudio.Services.RobApi.RobSymbolValueType)Enum.Parse(typeof(RobotStudio.Services.RobApi.RobSymbolValueType), elem.Element("ValueType").Value),
                Local = bool.Parse(elem.Element("Local").Value),
            };
            // Each component is read on its own through FromXml, so it has no owner yet.
            recType.Components.AddRange(elem.Element("Components").Elements().Select(e => (RapidSymbolRecordComponent)RapidSymbolPersist.FromXml(e)));
            // Restores each component's back-reference to its record, since WriteRecordComponent
            // does not store it.
            foreach (var c in recType.Components)
                c.RecordType = recType;
            return recType;
        }

        private static RapidSymbol ReadAlias(XElement elem)
        {
            // Reads the ValueType from WriteDataType plus the DataType and Local that WriteAlias
            // adds.
            return new RapidSymbolAlias
            {
                ValueType = (RobotStudio.Services.RobApi.RobSymbolValueType)Enum.Parse(typeof(RobotStudio.Services.RobApi.RobSymbolValueType), elem.Element("ValueType").Value),
                DataType = elem.Element("DataType").Value,
                Local = bool.Parse(elem.Element("Local").Value),
            };
        }

        private static RapidSymbol ReadFor(XElement elem)
        {
            // Nothing beyond the common fields, which FromXml sets afterwards.
            return new RapidSymbolFor { };
        }

        private static RapidSymbol ReadLabel(XElement elem)
        {
            return new RapidSymbolLabel { };
        }

        private static void WriteDataDeclaration(RapidSymbolDataDeclaration symbol, XElement elem)
        {
            elem.Add(new XElement("DataType", symbol.DataType));
            // Written by name so that ReadDataDeclaration's Enum.Parse can restore it.
            elem.Add(new XElement("Kind", symbol.Kind.ToString()));
            elem.Add(new XElement("NumDimensions", symbol.NumDimensions));
            elem.Add(new XElement("Local", symbol.Local));
        }

        private static void WriteRecordComponent(RapidSymbolRecordComponent symbol, XElement elem)
        {
            elem.Add(new XElement("DataType", symbol.DataType));
        }

        /// <summary>
        /// Writes the ValueType shared by atomic, record and alias types; the callers add their own
        /// fields after it.
        /// </summary>
        private static void WriteDataType(RapidSymbolDataType symbol, XElement elem)
        {
            elem.Add(new XElement("ValueType", symbol.ValueType.ToString()));
        }

        private static void WriteRecordType(RapidSymbolRecordType symbol, XElement elem)
        {
            WriteDataType(symbol, elem);
            elem.Add(new XElement("Local", symbol.Local));
            // Each component goes through ToXml, giving a RecordComponent element with its own
            // Name, Url and ScopeUrl.
            elem.Add(new XElement("Components", symbol.Components.Select(c => RapidSymbolPersist.ToXml(c))));
        }

        private static void WriteAlias(RapidSymbolAlias symbol, XElement elem)
        {
            WriteDataType(symbol, elem);
            elem.Add(new XElement("DataType", symbol.DataType));
            elem.Add(new XElement("Local", symbol.Local));
        }

        private static void WriteRoutine(RapidSymbolRoutine symbol, XElement elem)
        {
            elem.Add(new XElement("Local", symbol.Local));
            elem.Add(new XElement("ClassificationKey", symbol.ClassificationKey.ToString()));
            // Each parameter is written as a full Parameter element; ReadRoutine reads them back
            // in the same order.
            elem.Add(new XElement("Parameters", symbol.Parameters.Select(p=>RapidSymbolPersist.ToXml(p))));
        }

        private static void WriteFunction(RapidSymbolFunction symbol, XElement elem)
        {
            WriteRoutine(symbol, elem);
            // The return type follows the routine fields.
            elem.Add(new XElement("DataType", symbol.DataType));
        }

        private static void WriteParameter(RapidSymbolParameter symbol, XElement elem)
        {
            // Values go out by ToString or XML form, matching the bool.Parse, int.Parse and
            // Enum.Parse calls in ReadParameter.
            elem.Add(new XElement("Required", symbol.Required));
            elem.Add(new XElement("ParameterNum", symbol.ParameterNum));
            elem.Add(new XElement("TransferMode", symbol.TransferMode.ToString()));
        }
    }
}
