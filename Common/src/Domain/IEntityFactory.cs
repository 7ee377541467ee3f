namespace Common.Domain
{
    /// <summary>
    /// Marks a factory that creates domain entities.
    /// </summary>
    public interface IEntityFactory
    {
    }
}
