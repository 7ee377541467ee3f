namespace Common.Domain
{
    /// <summary>
    /// Marks an entity that is the root of its aggregate.
    /// </summary>
    public interface IAggregateRoot
    {
    }
}
