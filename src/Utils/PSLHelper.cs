#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

// NuGet PublicSuffix library's API
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Nager.PublicSuffix;
using Nager.PublicSuffix.DomainNormalizers;
using Nager.PublicSuffix.RuleProviders;
using Nager.PublicSuffix.RuleParsers;
using Nager.PublicSuffix.Models;
using System.Reflection;

namespace TelveTec.Utils
{
    /// <summary>
    /// Provides helper methods for working with Public Suffix List (PSL) informaiton.
    /// </summary>
    internal static class PSLHelper
    {
        /// <summary>
        /// Creates a public suffix domain parser asynchronously.
        /// </summary>
        /// <returns>
        /// A <see cref="Task"/> representing the asynchronous operation, with the created <see cref="DomainParser"/> instance.
        /// </returns>
        private static async Task<DomainParser> CreateDomainParserAsync()
        {
            // Rules come from the public suffix list embedded in this assembly, so building the
            // parser needs no network access.
            var ruleProvider = new EmbeddedResourceRuleProvider();

            // Build the rules
            await ruleProvider.BuildAsync(ignoreCache: false, cancellationToken: CancellationToken.None)
                              .ConfigureAwait(continueOnCapturedContext: false);

            return new DomainParser(ruleProvider, new UriDomainNormalizer());
        }

        /// <summary>
        /// A lazily initialized static instance of <see cref="DomainParser"/> using embedded PSL data.
        /// </summary>
        private static readonly Lazy<DomainParser> domainParser =
            new (() => Task.Run(CreateDomainParserAsync).GetAwaiter().GetResult());

        /// <summary>
        /// Determines whether a given domain is a valid domain registred by ICANN according to the Public Suffix List (PSL).
        /// </summary>
        /// <param name="domain">The domain to check (may or may not include scheme).</param>
        /// <returns>
        /// <c>true</c> if:
        /// - The domain has a valid domain suffix based on an exact PSL entry match.
        /// - The domain has a valid domain suffix based on a wildcard PSL.
        /// <c>false</c> if:
        /// - The domain has a registrable domain not registred with ICANN (a Private Suffix), a custom TLD, or an intranet host.
        /// </returns>
        public static bool IsRegistrableDomain(string domain)
        {
            // Null, empty, or no period indicates a host or not a valid domain: not registrable.
            if (string.IsNullOrEmpty(domain) || !domain.Contains("."))
            {
                return false;
            }

            // The first use of Value builds the parser once. Lazy's default mode is thread-safe
            // and caches a factory exception, so a missing resource makes every later call throw
            // as well. A registrable domain found directly means the name is, or lies under, a
            // registrable domain.
            DomainInfo? domainInfo = domainParser.Value.Parse(domain);
            if (domainInfo != null && !string.IsNullOrEmpty(domainInfo.RegistrableDomain))
            {
                return true;
            }

            // Use the extra probe label to catch wildcard cases
            DomainInfo? probeInfo = domainParser.Value.Parse("x--probe--x." + domain);
            // If the name becomes registrable only with an extra label in front, the name itself
            // is a public suffix. For example, "co.uk" yields a registrable "x--probe--x.co.uk",
            // so "co.uk" is rejected.
            if (probeInfo != null && !string.IsNullOrEmpty(probeInfo.RegistrableDomain))
            {
                return false;
            }

            // The remaining case is a shape check. A trailing dot splits "host." into "host" and
            // "", and the empty label is rejected below.
            var labels = domain.Split('.');

            if (labels.Length < 2)
            {
                return false;
            }

            foreach (var label in labels)
            {
                if (string.IsNullOrEmpty(label))
                {
                    return false;
                }
            }

            // Every label is non-empty, as in "a.b.c", but no list rule covers the name: a custom
            // TLD or an intranet host, which is not registrable.
            return false;
        }
    }

    /// <summary>
    /// A Public Suffix List rule provider that sources PSL data from an embedded resource asynchronously.
    /// </summary>
    internal class EmbeddedResourceRuleProvider : BaseRuleProvider
    {
        /// <summary>
        /// Asynchronously builds the rule data structures for public suffix domains from an embedded resource.
        /// </summary>
        /// <param name="ignoreCache">If <c>true</c>, ignores cached data when rebuilding the rules.</param>
        /// <param name="cancellationToken">A token to monitor for cancellation requests.</param>
        /// <returns>
        /// A <see cref="Task"/> representing the asynchronous operation, containing <c>true</c> if the build was successful.
        /// </returns>
        public override async Task<bool> BuildAsync(bool ignoreCache, CancellationToken cancellationToken)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The manifest resource name is the default namespace plus the file name, so renaming
            // either breaks the lookup. The exception below then surfaces through the Lazy parser
            // in PSLHelper.
            const string resourceName = "TelveTec.public_suffix_list.dat";

            using Stream? stream = assembly.GetManifestResourceStream(resourceName);

            if (stream == null)
            {
                throw new FileNotFoundException($"Resource '{resourceName}' not found.");
            }

            string content;

            using (var reader = new StreamReader(stream))
            {
                content = await reader.ReadToEndAsync().ConfigureAwait(continueOnCapturedContext: false);
            }

            // All keeps both the ICANN and the private sections of the list.
            var parser = new TldRuleParser(TldRuleDivisionFilter.All);
            CreateDomainDataStructure(parser.ParseRules(content));

            return true;
        }
    }
}
