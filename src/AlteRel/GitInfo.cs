/*
 * Holds one fixed 40-character hexadecimal string as a public compile-time constant.
 */
namespace AlteRel
{
    public static class GitInfo
    {
        public const string CommitHash = "67717f9bdb74d7df9b1785be7e8a215334b3ed8c";
    }
}
