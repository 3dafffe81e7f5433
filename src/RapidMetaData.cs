/*
 * Builds a lookup of per-argument limits for instructions from XML metadata documents, keyed by
 * instruction name without regard to case. LoadFromController reads a registry file from the
 * controller, fetches every document it lists and passes each one to AddDocument. AddDocument
 * merges into entries that already exist, so a later document overrides only the minimum, maximum
 * or filter values it actually supplies. Callers look up an instruction, then one of its
 * arguments, and use InLimits or LimitsText to check or show that argument's bounds.
 */
using RobotStudio.Services.RobApi;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace RobotStudio.Services.Rapid
{
    public class RapidMetaData
    {
        /// <summary>
        /// Instruction names are matched with OrdinalIgnoreCase, so "MoveL" and "movel" share one
        /// entry and their metadata merges.
        /// </summary>
        private Dictionary<string, RapidMetaDataInstruction> _instructions = new Dictionary<string, RapidMetaDataInstruction>(StringComparer.OrdinalIgnoreCase);

        public RapidMetaData()
        {
        }

        public bool IsEmpty
        {
            get { return _instructions.Count == 0; }
        }

        /// <summary>
        /// Malformed XML throws from Parse before the per-instruction guard below is reached. A
        /// root without an Edit child adds nothing.
        /// </summary>
        public void AddDocument(string xmlText)
        {
            XElement editElem = XDocument.Parse(xmlText).Root?.Element("Edit");

            if (editElem == null)
            {
                return;
            }

            foreach (var instructionElem in editElem.Elements("Instruction"))
            {
                // An instruction without a name attribute makes the dictionary lookup throw on the
                // null key. An argument without a name throws when it is stored. Either way the
                // rest of that instruction is abandoned and the loop moves on, but any arguments
                // already merged for it stay.
                try
                {
                    string name = (string)instructionElem.Attribute("name");

                    var instruction = this.GetInstruction(name);

                    if (instruction == null)
                    {
                        instruction = new RapidMetaDataInstruction(name);

                        _instructions[name] = instruction;
                    }

                    foreach (var argElem in instructionElem.Elements("Argument"))
                    {
                        string argName = (string)argElem.Attribute("name");

                        var arg = instruction.GetArgument(argName);

                        if (arg == null)
                        {
                            arg = new RapidMetaDataArgument(argName);

                            instruction.Arguments[argName] = arg;
                        }

                        // A missing or unparsable attribute yields null, and the checks below then
                        // leave any value from an earlier document unchanged.
                        double? minValue = this.GetValue(argElem, "minvalue");
                        double? maxValue = this.GetValue(argElem, "maxvalue");
                        string filter = (string)argElem.Attribute("filter");

                        if (minValue.HasValue)
                        {
                            arg.MinValue = minValue;
                        }

                        if (maxValue.HasValue)
                        {
                            arg.MaxValue = maxValue;
                        }

                        if (!String.IsNullOrEmpty(filter))
                        {
                            arg.FilterRegEx = filter;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public RapidMetaDataInstruction GetInstruction(string name)
        {
            RapidMetaDataInstruction result;

            _instructions.TryGetValue(name, out result);

            return result;
        }

        /// <summary>
        /// Does nothing on a low-bandwidth connection or when the version check for 6.3.0 fails, so
        /// the metadata stays as it was.
        /// </summary>
        public async Task LoadFromController(RobControllerConnection conn)
        {
            if (conn.LowBandwidthConnection)
            {
                return;
            }

            if (!conn.CheckVersion(6, 3, 0))
            {
                return;
            }            

            try
            {
                var vars = await conn.GetRetained().EnvironmentVars;
                // The registry sits in the controller's internal directory and lists one
                // rapid_metadata element per document to load.
                string registry = await conn.FileTransfer.GetText(vars.Internal + "/rapid_metadata_registry.xml", Encoding.UTF8);
                var registryDoc = XDocument.Parse(registry);

                foreach (var elem in registryDoc.Root.Elements("rapid_metadata"))
                {
                    string prepath = (string)elem.Attribute("prepath");
                    string postpath = (string)elem.Attribute("postpath");

                    // The prefix and suffix are joined with no separator, so any slash has to be
                    // part of one of the attribute values.
                    string metadataText = await conn.FileTransfer.GetText(prepath + postpath, Encoding.UTF8);
                    this.AddDocument(metadataText);
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop and is only logged. Documents merged before the
                // failure remain in the lookup.
                DRAVEVIO.Robotics.RobotStudio.Diagnostics.ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Any, so "1,000.5" gives 1000.5
        /// whatever the UI culture is. A missing attribute casts to null, fails to parse and
        /// returns null.
        /// </summary>
        private double? GetValue(XElement elem, string attr)
        {
            double n;
            if (double.TryParse((string)elem.Attribute(attr), NumberStyles.Any, CultureInfo.InvariantCulture, out n))
            {
                return n;
            }

            return null;
        }
    }

    public class RapidMetaDataInstruction
    {
        internal RapidMetaDataInstruction(string name)
        {
            Name = name;
            // The argument dictionary uses the default comparer, so argument names are
            // case-sensitive, unlike instruction names.
            Arguments = new Dictionary<string, RapidMetaDataArgument>();
        }

        public string Name { get; }

        public Dictionary<string, RapidMetaDataArgument> Arguments { get; }

        /// <summary>
        /// A null name returns null directly, because TryGetValue throws on a null key.
        /// </summary>
        public RapidMetaDataArgument GetArgument(string name)
        {
            RapidMetaDataArgument result;

            if (name != null)
                Arguments.TryGetValue(name, out result);
            else
                result = null;

            return result;
        }
    }

    public class RapidMetaDataArgument
    {
        internal RapidMetaDataArgument(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Bounds are inclusive and an unset bound is not checked. With min 0 and max 10, the value
        /// 10 passes and 10.5 fails. NaN passes, because both comparisons are false.
        /// </summary>
        public bool InLimits(double value)
        {
            if (MinValue.HasValue && value < MinValue.Value)
            {
                return false;
            }

            if (MaxValue.HasValue && value > MaxValue.Value)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Joins the set bounds, using the current culture for the numbers. With only MaxValue 5,
        /// the text starts with two spaces, which Trim removes, leaving the MaxLimit resource text
        /// followed by "=5". With no bounds set, it returns an empty string.
        /// </summary>
        public String LimitsText
        {
            get
            {
                var s = "";
                
                if (MinValue != null)
                {
                    s += Resource.MinLimit + "=" + MinValue.ToString();
                }
                if (MaxValue != null)
                {
                    s += "  " + Resource.MaxLimit + "=" + MaxValue.ToString();
                }

                return s.Trim();
            }
        }


        public string Name { get; }

        public double? MinValue { get; internal set; }

        public double? MaxValue { get; internal  set; }

        public string FilterRegEx { get; internal set; }
    }
}
