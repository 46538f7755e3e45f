namespace Pram
{
    /// <summary>
    /// An environment variable a provider reads, with the text provider-info shows for it.
    /// </summary>
    public class ProviderEnvVar : EnvVar
    {
        public string Description { get; }

        public ProviderEnvVar(string name, string description) : base(name)
        {
            Description = description;
        }
    }
}
