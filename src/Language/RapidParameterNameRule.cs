namespace RobotStudio.Services.Rapid.Language
{
    /// <summary>
    /// How the instruction template names an argument (the rules' "nameRule"/"name_rule" values).
    /// </summary>
    public enum RapidParameterNameRule
    {
        None = 0,
        Current,
        Default,
        Sequence,
        Last,
        Value,
    }
}
