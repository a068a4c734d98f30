/// <summary>
/// Groups three candidate entities for an attack: preferred, high-value and closest.
/// </summary>
public struct AttackTargets
{
    public EntityController preferred;
    public EntityController highValue;
    public EntityController closest;
}
