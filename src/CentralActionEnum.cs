/*
 * Declares two action values, Post as 0 and UnPost as 1.
 */
namespace Torvoza.Central
{
    public enum CentralActionEnum
    {
        /// <summary>
        /// Explicit numbers keep each member's value fixed even if reordered.
        /// </summary>
        Post = 0,
        UnPost = 1,
    }
}
