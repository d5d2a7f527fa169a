/*
 * Turns recent file paths and the known database profiles into the login screen's company choices.
 * Build passes each path through Resolve, which follows a profile's retirement links to its
 * replacement. It then drops paths that cannot be resolved and duplicate paths, leaves out
 * recovery entries using IsRecovery, and labels each choice with Caption or the file name. All
 * path matching uses full paths and ignores case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bravivia.Infrastructure;

namespace Bravivia.Desktop
{
    internal static class LoginCompanyChoices
    {
        internal static List<LoginCompanyChoice> Build(
            IReadOnlyList<(string Path, DatabaseProfile Profile)> profiles,
            IEnumerable<string> recent,
            bool english,
            bool includeRecovery = false)
        {
            // Keyed by full path so the resolved paths below can find their profile; ToDictionary
            // throws if two profiles share a full path.
            var byPath = profiles.ToDictionary(
                p => Path.GetFullPath(p.Path),
                p => p.Profile,
                StringComparer.OrdinalIgnoreCase);
            // Recent paths come first, so when Distinct keeps the first copy, a recent entry stays
            // ahead of the profile listing; a path whose retirement chain fails resolves to null
            // and is dropped here.
            var options = recent
                .Concat(profiles.Select(p => p.Path))
                .Select(p => Resolve(p, profiles))
                .Where(p => p is not null)
                .Cast<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
                .Where(p => includeRecovery || !IsRecovery(p, profiles))
                .Select(path => new LoginCompanyChoice(
                    path,
                    byPath.TryGetValue(path, out var profile)
                        ? Caption(profile, english)
                        : Path.GetFileName(path)))
                .ToList();
            // Captions that collide get a numbered suffix in path order: two "Acme — Cloud"
            // choices at paths B and A become "Acme — Cloud · Connection 1" for A and "Acme —
            // Cloud · Connection 2" for B.
            foreach (var duplicate in options.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).ToArray())
            {
                var sameName = duplicate.OrderBy(c => c.Path, StringComparer.OrdinalIgnoreCase).ToArray();
                for (var i = 0; i < sameName.Length; i++)
                {
                    var item = sameName[i];
                    var index = options.IndexOf(item);
                    options[index] = item with { Name = item.Name + " · " + (english ? "Connection " : "اتصال ") + (i + 1) };
                }
            }
            return options;
        }

        internal static bool IsRecovery(
            string path,
            IReadOnlyList<(string Path, DatabaseProfile Profile)> profiles)
        {
            var profile = profiles.FirstOrDefault(p =>
                Path.GetFullPath(p.Path).Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)).Profile;
            // A path counts as recovery when its profile is Local or DirectRemote, or when no
            // profile matches and the file ends in .db, compared without case.
            return profile?.Mode is DatabaseMode.Local or DatabaseMode.DirectRemote ||
                   profile == null &&
                   Path.GetExtension(path).Equals(".db", StringComparison.OrdinalIgnoreCase);
        }

        internal static string? Resolve(
            string path,
            IReadOnlyList<(string Path, DatabaseProfile Profile)> profiles)
        {
            path = Path.GetFullPath(path);
            var current = profiles.FirstOrDefault(p =>
                Path.GetFullPath(p.Path).Equals(path, StringComparison.OrdinalIgnoreCase));
            // A path with no matching profile resolves to its own full path.
            if (current.Profile is null) return path;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Follows RetiredToProfileId links; the seen set of paths catches a loop and returns
            // null instead of spinning forever.
            while (current.Profile.RetiredToProfileId is { } replacement)
            {
                if (!seen.Add(current.Path)) return null;
                var matches = profiles
                    .Where(p => SameId(p.Profile.ProfileId, replacement))
                    .ToArray();
                // The replacement id must match exactly one profile, and that profile must keep
                // the same mode, tenant, local database and HTTPS address, or the whole chain is
                // rejected.
                if (matches.Length != 1) return null;
                var next = matches[0];
                if (current.Profile.Mode != next.Profile.Mode ||
                    !SameId(current.Profile.TenantId, next.Profile.TenantId) ||
                    !SameId(current.Profile.LocalDatabaseId, next.Profile.LocalDatabaseId) ||
                    !SameOrigin(current.Profile.ApiUrl, next.Profile.ApiUrl))
                    return null;
                current = next;
            }
            return Path.GetFullPath(current.Path);
        }

        /// <summary>
        /// Only parseable, equal GUIDs match; a null or malformed id on either side gives false, so
        /// two profiles that both lack an id do not count as the same.
        /// </summary>
        private static bool SameId(string? a, string? b)
            => Guid.TryParse(a, out var ga) &&
               Guid.TryParse(b, out var gb) && ga == gb;

        /// <summary>
        /// Both values must be absolute https URLs; the full URL, path included, is compared after
        /// trimming one trailing slash, ignoring case.
        /// </summary>
        private static bool SameOrigin(string? a, string? b)
            => Uri.TryCreate(a, UriKind.Absolute, out var first) &&
               Uri.TryCreate(b, UriKind.Absolute, out var second) &&
               first.Scheme == "https" && second.Scheme == "https" &&
               string.Equals(first.AbsoluteUri.TrimEnd('/'),
                   second.AbsoluteUri.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

        private static string Caption(DatabaseProfile profile, bool english)
        {
            var company = profile.Company;
            // Any mode not listed here, Local included, gets the Local label.
            var mode = profile.Mode switch
            {
                DatabaseMode.Hybrid => english ? "Local + cloud" : "محلي وسحابي",
                DatabaseMode.Lan => english ? "Local network" : "الشبكة المحلية",
                DatabaseMode.Cloud => english ? "Cloud" : "سحابي",
                DatabaseMode.DirectRemote => english ? "Remote server" : "خادم بعيد",
                _ => english ? "Local" : "محلي"
            };
            return company + " — " + mode;
        }
    }
}
