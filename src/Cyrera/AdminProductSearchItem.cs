/*
 * Display row for the admin search list: a product's id, preformatted label texts and an image
 * path resolved to an existing file.
 */
namespace Cyrera
{
    public class AdminProductSearchItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string ArticleText { get; set; } = "";
        public string BarcodeText { get; set; } = "";
        public string QuantityText { get; set; } = "";
        public string PriceText { get; set; } = "";
        public string ImageFullPath { get; set; } = "";
    }
}
