using System;

namespace LannoRex.Cloud
{
    /// <summary>
    /// The keys a license is verified against, selected by build.
    /// </summary>
    /// <remarks>
    /// A production build trusts only the production key; a development build
    /// may also trust the development key. The keys are compiled in, never
    /// loaded from a file or a setting.
    /// </remarks>
    public static class LicenseKeys
    {
        /// <summary>The key the live service signs player licenses with.</summary>
        /// <remarks>
        /// Rotating the signer means shipping a build that lists both keys first,
        /// then one that lists the new one.
        /// </remarks>
        public static readonly LicenseKey[] Production = new[]
        {
            new LicenseKey(
                "qmJ9F/9fjYMFfpJZ3Bv/2QB6+dRW66cu/S9j1SLxJ5WHhOk+H2idlPmU+HJU8WAfeQYzYBpVF356rihUggrnlZ89ChN1c3VJgkcpS7dQXZi6R2fakcjllKpJyROfUYCpbeVeE+YDsCk+EE5rfpSPr699/AEAT2FAe6MehqPW9bS7QbI+F7AhReClf5hKtqvl+uyxru5AEZOGn9+yMYbzK7SiSGZHgR01USnK3ItF6mmwLMAcPg/rlsFm2zk8UQXphF18Ig3L0xZfym6hOP/Xmy31uv6L1hkZ4rzVSIrKySDPSNOgehBss/0NLlq9TqGi+wNvPWf0pZjU9BdsfD9pImjpfKa3kWIN2o0dcuTq9T3xAAhzTtyri49GRBodOmHMUiTgWPwOTGFDUHJDRnMWE8mFkHyMo5gCVGEQDu8mSH0oqE3KaevDABWFAE8Pyu7G0PJj0PGrYPg29o1jCxtSv3pZ5WKPPCEgk53FyPZDlBNV7H3su/rjmrA+ufrUrS4R",
                "AQAB",
                devOnly: false),
        };

        /// <summary>
        /// The key a development build may trust in addition to the production key.
        /// </summary>
        public static readonly LicenseKey Development = new LicenseKey(
            "2iOc1zZFEwkOXLg+rGPYFBCgYbXCNUCK9Rhip/kpdwW4n99v8V/1qC0hhXFRf9fzLD4O/9slEPqSQpPo8WKHgB7sylrD7WBqroHy6+OxlGKT/wnO8MYGE6b/T8eU8w8KVrRvWRH6Vw9OivSJBQSobRWnVEqBV9bPpAtWgdIiI3+fI4c4OD3tj6fxHgouOlyaETY3NPKEhPXSYqv5Ola24EomYzQbvy0lUl0kJV9U/HrbmdGgJ8QgatmxJk5ZSVvyBdUCZXqkUti6GHqpS80XcrEgkhRmYu38Tow6mVISl9tPzTXq/0hEzzZyRsR61o+TJWoM/m79fseZWf1pLMOanYknelAz4W3hcnPM2D1anqT+wR7A/8VaHxOm2Uo4YEB6aa7HZsTbRiZz8x0K7n6lsizM1IT/x66lgXXx5n50D6MGak0Qqg385cOZbNOhQuluD8N49Ul01vbclmCvJZpED/iU7dvvM6ik+EqFuU+XvvbA6zbsyP9UIGbSIByFi+TP",
            "AQAB",
            devOnly: true);

        /// <summary>Which keys this build is allowed to trust, given its own setting.</summary>
        /// <param name="development">A build that declares itself a development build.</param>
        public static LicenseKey[] Accepted(bool development)
        {
            // A production build gets the same Production array instance each time.
            if (!development)
            {
                return Production;
            }
            // The development key comes after every production key, so the production keys keep
            // their order and positions.
            LicenseKey[] all = new LicenseKey[Production.Length + 1];
            Production.CopyTo(all, 0);
            all[Production.Length] = Development;
            return all;
        }
    }
}
