/*
 * Defines bit-flag values for selecting directory objects: four enums (filters, flags, scope
 * types, scope flags) and a set of uint downlevel filter constants. Nothing in the class reads
 * them. Every member is a single-bit value, so a set of options is written by ORing members of one
 * group together.
 */
namespace MSecUIMode
{
    public class ADFlagConstants
    {
        // Specify filter to use.
        public enum DSOP_FILTER
        {
            /// <summary>
            /// Each filter is a distinct power of two from 0x1 to 0x800, so an OR of any subset is
            /// unique and each bit can be tested alone; for example USERS | COMPUTERS = 0x2 | 0x800
            /// = 0x802.
            /// </summary>
            INCLUDE_ADVANCED_VIEW = 0X00000001,
            USERS = 0X00000002,
            BUILTIN_GROUPS = 0X00000004,
            WELL_KNOWN_PRINCIPALS = 0X00000008,
            UNIVERSAL_GROUPS_DL = 0X00000010,
            UNIVERSAL_GROUPS_SE = 0X00000020,
            GLOBAL_GROUPS_DL = 0X00000040,
            GLOBAL_GROUPS_SE = 0X00000080,
            DOMAIN_LOCAL_GROUPS_DL = 0X00000100,
            DOMAIN_LOCAL_GROUPS_SE = 0X00000200,
            CONTACTS = 0X00000400,
            COMPUTERS = 0X00000800
        }

        // Specify flags to use.
        public enum DSOP_FLAG
        {
            /// <summary>
            /// MULTISELECT (0x1) and SKIP_TARGET_COMPUTER_DC_CHECK (0x2) do not overlap, so passing
            /// both gives 0x3.
            /// </summary>
            MULTISELECT = 0X00000001,
            SKIP_TARGET_COMPUTER_DC_CHECK = 0X00000002
        }

        //bitwise or them together for filterflags >> DSOP_DOWNLEVEL_FILTER_USERS | DSOP_DOWNLEVEL_FILTER_LOCAL_GROUPS | DSOP_DOWNLEVEL_FILTER_GLOBAL_GROUPS | DSOP_DOWNLEVEL_FILTER_COMPUTERS
        public const uint DSOP_DOWNLEVEL_FILTER_USERS = 0x80000001;
        /// <summary>
        /// Each downlevel constant is 0x80000000 plus one distinct lower bit, so an OR keeps that
        /// high bit once and merges the rest: USERS | COMPUTERS = 0x80000001 | 0x80000008 =
        /// 0x80000009. The high bit puts these values above int.MaxValue, so they are uint
        /// constants rather than members of an int-based enum.
        /// </summary>
        public const uint DSOP_DOWNLEVEL_FILTER_LOCAL_GROUPS = 0x80000002;
        public const uint DSOP_DOWNLEVEL_FILTER_GLOBAL_GROUPS = 0x80000004;
        public const uint DSOP_DOWNLEVEL_FILTER_COMPUTERS = 0x80000008;
        public const uint DSOP_DOWNLEVEL_FILTER_WORLD = 0x80000010;
        public const uint DSOP_DOWNLEVEL_FILTER_AUTHENTICATED_USER = 0x80000020;
        public const uint DSOP_DOWNLEVEL_FILTER_ANONYMOUS = 0x80000040;
        public const uint DSOP_DOWNLEVEL_FILTER_BATCH = 0x80000080;
        public const uint DSOP_DOWNLEVEL_FILTER_CREATOR_OWNER = 0x80000100;
        public const uint DSOP_DOWNLEVEL_FILTER_CREATOR_GROUP = 0x80000200;
        public const uint DSOP_DOWNLEVEL_FILTER_DIALUP = 0x80000400;
        public const uint DSOP_DOWNLEVEL_FILTER_INTERACTIVE = 0x80000800;
        public const uint DSOP_DOWNLEVEL_FILTER_NETWORK = 0x80001000;
        public const uint DSOP_DOWNLEVEL_FILTER_SERVICE = 0x80002000;
        public const uint DSOP_DOWNLEVEL_FILTER_SYSTEM = 0x80004000;
        public const uint DSOP_DOWNLEVEL_FILTER_EXCLUDE_BUILTIN_GROUPS = 0x80008000;
        public const uint DSOP_DOWNLEVEL_FILTER_TERMINAL_SERVER = 0x80010000;
        public const uint DSOP_DOWNLEVEL_FILTER_ALL_WELLKNOWN_SIDS = 0x80020000;
        public const uint DSOP_DOWNLEVEL_FILTER_LOCAL_SERVICE = 0x80040000;
        public const uint DSOP_DOWNLEVEL_FILTER_NETWORK_SERVICE = 0x80080000;
        public const uint DSOP_DOWNLEVEL_FILTER_REMOTE_LOGON = 0x80100000;

        /// <summary>
        /// Scope types are single bits from 0x1 to 0x200, so one value can name several scopes; for
        /// example TARGET_COMPUTER | UPLEVEL_JOINED_DOMAIN = 0x3.
        /// </summary>
        public enum DSOP_SCOPE_TYPE
        {
            TARGET_COMPUTER = 0X00000001,
            UPLEVEL_JOINED_DOMAIN = 0X00000002,
            DOWNLEVEL_JOINED_DOMAIN = 0X00000004,
            ENTERPRISE_DOMAIN = 0X00000008,
            GLOBAL_CATALOG = 0X00000010,
            EXTERNAL_UPLEVEL_DOMAIN = 0X00000020,
            EXTERNAL_DOWNLEVEL_DOMAIN = 0X00000040,
            WORKGROUP = 0X00000080,
            USER_ENTERED_UPLEVEL_SCOPE = 0X00000100,
            USER_ENTERED_DOWNLEVEL_SCOPE = 0X00000200
        }

        // Specify scope flags.
        public enum DSOP_SCOPE_FLAG
        {
            /// <summary>
            /// These bits combine the same way: STARTING_SCOPE | DEFAULT_FILTER_USERS = 0x1 | 0x40
            /// = 0x41.
            /// </summary>
            STARTING_SCOPE = 0X00000001,
            WANT_PROVIDER_WINNT = 0X00000002,
            WANT_PROVIDER_LDAP = 0X00000004,
            WANT_PROVIDER_GC = 0X00000008,
            WANT_SID_PATH = 0X00000010,
            WANT_DOWNLEVEL_BUILTIN_PATH = 0X00000020,
            DEFAULT_FILTER_USERS = 0X00000040,
            DEFAULT_FILTER_GROUPS = 0X00000080,
            DEFAULT_FILTER_COMPUTERS = 0X00000100,
            DEFAULT_FILTER_CONTACTS = 0X00000200
        }
    }
}
