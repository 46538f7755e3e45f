/*
 * Provider is the base type that each platform provider derives from. It gets its name from its
 * type name, gets its aliases from ProviderAliasNamesAttribute, and logs its environment variables
 * when it is constructed. Subclasses supply detection, default environment and controller
 * creation, and can optionally add environment variables or provider-specific commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Pram.Exceptions;

namespace Pram
{
#pragma warning disable IDE1006
    public abstract class Provider
#pragma warning restore IDE1006
    {
        public abstract EnvironmentId GetDefault();
        public abstract string Blurb { get; }
        public abstract string Description { get; }

        public virtual ProviderEnvVar[] EnvironmentVariables => Array.Empty<ProviderEnvVar>();
        public static readonly ProviderEnvVar PramDirectoryEnvVar =
            new ProviderEnvVar("PRAM_DIRECTORY", "Directory for storing cache/temporary/install data. Uses system temp if not specified.");

        public abstract IEnumerable<EnvironmentId> Detect();
        public abstract ApplicationId DetectApplicationId(NiceIO.NPath applicationPath);
        public abstract EnvironmentController EnvironmentControllerFor(EnvironmentId environmentId);
        public abstract ApplicationController ApplicationControllerFor(EnvironmentId environmentId, ApplicationId applicationId);

        /// <summary>
        /// This runs before the derived constructor body, so any override of EnvironmentVariables
        /// or Name is called before the subclass's own fields are initialised.
        /// </summary>
        public Provider()
        {
            Log.Line("Created " + Name + " provider", LogLevel.Verbose);

            var envVariablesText =
                EnvironmentVariables
                    .Append(PramDirectoryEnvVar)
                    .Select(envVar => string.Format("{0,22}: {1}", envVar.Name, envVar.Value ?? "<none>"))
                    .SeparateWith("\n");

            Log.Text("Used environment variables and current values:\n" + envVariablesText, LogLevel.Verbose);
        }

        /// <summary>
        /// The type name is passed through StripEnd("Provider") and then lower-cased with the
        /// invariant culture.
        /// </summary>
        public static string NameFromType(Type type)
            => type.Name.StripEnd("Provider").ToLowerInvariant();

        public static IEnumerable<string> NameAliasesFromType(Type type)
        {
            // If the type has no alias attribute, its only name is the one derived from the type.
            var aliases = type.GetCustomAttribute<ProviderAliasNamesAttribute>()?.Aliases;
            if (aliases == null)
            {
                return NameFromType(type).AsEnumerable();
            }

            // The derived name is appended only when the alias list does not already hold it,
            // compared case-insensitively; for example, the aliases ["Ios"] on a type named
            // IosProvider already match "ios", so they are returned unchanged.
            return
                aliases.Contains(NameFromType(type), StringComparer.InvariantCultureIgnoreCase)
                    ? aliases
                    : aliases.Append(NameFromType(type));
        }

        public string Name => NameFromType(GetType());

        public override string ToString()
            => Name;

        public IEnumerable<string> NameAliases => NameAliasesFromType(GetType());

        public virtual EnvironmentId CreateEnvironmentId(string environmentIdDescriptor)
        {
            // Spaces, tabs and both kinds of quote are removed from both ends of the descriptor,
            // so ` "dev1" ` becomes dev1.
            return new EnvironmentId(environmentIdDescriptor.Trim(' ', '\t', '"', '\''));
        }

        public virtual int ProviderSpecificCommand(string command, params string[] args)
        {
            // By default every command is rejected; providers that support extra commands override
            // this method.
            throw new PramException("No such provider specific command `" + command + "`", null);
        }

        /// <summary>
        /// Each access creates the per-provider directory if it does not exist yet, so callers can
        /// write into it straight away.
        /// </summary>
        protected NiceIO.NPath ProviderCacheDir
            => PramUtil.PramDirectoryFromType(GetType()).EnsureDirectoryExists();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ProviderAliasNamesAttribute : Attribute
    {
        public readonly string[] Aliases;

        public ProviderAliasNamesAttribute(params string[] aliasNames)
        {
            Aliases = aliasNames;
        }

        /// <summary>
        /// Uses only the string[] fields of the given types, with no explicit aliases.
        /// </summary>
        public ProviderAliasNamesAttribute(params Type[] beeTargetPlatformNamesType) : this(beeTargetPlatformNamesType, Array.Empty<string>())
        {
        }

        public ProviderAliasNamesAttribute(Type beeTargetPlatformNamesType, params string[] aliasNames) : this(new[] { beeTargetPlatformNamesType }, aliasNames)
        {
        }

        public ProviderAliasNamesAttribute(Type[] beeTargetPlatformNamesType, params string[] aliasNames)
        {
            // Collects the values of every static string[] field, public or not, from each type;
            // GetValue(null) works because the fields are static.
            var targetPlatformNames =
                beeTargetPlatformNamesType
                    .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
                    .Where(field => field.FieldType == typeof(string[]))
                    .SelectMany(field => (string[])field.GetValue(null));

            // Explicit aliases come first, followed by the names read from the fields.
            Aliases = aliasNames.Concat(targetPlatformNames).ToArray();
        }
    }
}
