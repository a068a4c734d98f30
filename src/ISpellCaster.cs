/// <summary>
/// Contract for objects that supply a SpellButtonConfig.
/// </summary>
public interface ISpellCaster
{
    SpellButtonConfig GetSpellButtonConfig();
}
