using System.Collections.Generic;
using System.Linq;

namespace RobotStudio.Services.Rapid.Language
{
    /// <summary>
    /// A routine's parameters grouped by ParameterNum: one list per number in ascending order,
    /// holding the alternatives in the routine's order (they share Required).
    /// </summary>
    public class RoutineParameterInfo
    {
        public RoutineParameterInfo(RapidSymbolRoutine routine)
        {
            Parameters = routine.Parameters.GroupBy(p => p.ParameterNum).OrderBy(g => g.Key).Select(g => g.ToList()).ToList();
        }

        public List<List<RapidSymbolParameter>> Parameters { get; private set; }
    }
}
