namespace Pram
{
    /// <summary>
    /// Marks a property outside the standardized set; env-props --brief leaves these out.
    /// </summary>
    public interface ICustomProperty
    {
    }
}
