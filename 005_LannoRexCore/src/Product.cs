/*
 * Holds the product's display name, cloud addresses and website as compile-time constants.
 */
namespace LannoRex.Core
{
    public static class Product
    {
        public const string Name = "Home Nine";
        public const string CloudAddress = "cloud.example";
        public const string CloudUrl = "https://cloud.example";
        public const string Website = "website.example";
    }
}
