/*
 * Plain data holders for RAPID rules: instructions with their parameters, and palettes with their
 * items, each printed by its name; the setters are internal, so only this assembly fills them.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;

namespace RobotStudio.Services.Rapid
{
    [ExcludeFromCodeCoverage]
  public class RapidRulesInstruction
  {
    internal RapidRulesInstruction()
    {
      // Parameters starts as an empty list so callers can add to it without a null check;
      // ParameterStructure is not initialised and stays null until it is set.
      this.Parameters = new List<RapidRulesParameter>();
    }

    public string Name { get; internal set; }

    public bool Hidden { get; internal set; }

    public List<RapidRulesParameter> Parameters { get; internal set; }

    public int[] ParameterStructure { get; internal set; }

    public override string ToString()
    {
      return this.Name;
    }
  }

    [ExcludeFromCodeCoverage]
  public class RapidRulesParameter
  {
    public string Name { get; internal set; }

    public RapidParameterNameRule NameRule { get; internal set; }

    public string DefaultName { get; internal set; }

    public RapidRulesParameter Copy(string newName)
    {
      // MemberwiseClone makes a shallow copy, so every other property of the clone holds the same
      // value or reference as the original and only Name differs.
      RapidRulesParameter copy = (RapidRulesParameter) this.MemberwiseClone();
      copy.Name = newName;
      return copy;
    }

    public override string ToString()
    {
      return this.Name;
    }
  }

    [ExcludeFromCodeCoverage]
  public class RapidRulesPalette
  {
    internal RapidRulesPalette()
    {
      this.Items = new List<RapidRulesPaletteItem>();
    }

    public string Name { get; internal set; }

    public List<RapidRulesPaletteItem> Items { get; internal set; }

    public override string ToString()
    {
      return this.Name;
    }
  }

  public class RapidRulesPaletteItem
  {
    public string Name { get; internal set; }

    public bool MotionTaskOnly { get; internal set; }

    public override string ToString()
    {
      return this.Name;
    }
  }
}
