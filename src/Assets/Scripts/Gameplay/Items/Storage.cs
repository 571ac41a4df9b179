/// <summary>
/// Shared storage singleton using ItemStorage behaviour unchanged.
/// </summary>
public class Storage : ItemStorage<Storage>
{
}
