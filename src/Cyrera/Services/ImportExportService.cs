/*
 * Packs all products into a zip archive: a products.json list plus an Images folder holding the
 * photo files that still exist. Data is staged in a fresh temporary folder, zipped to the chosen
 * path, then the folder is deleted. ProductExportItem is the JSON shape, holding a product's
 * editable fields with the image reduced to its file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

using Cyrera.Data;
using Cyrera.Models;

namespace Cyrera.Services
{
    public static class ImportExportService
    {
        public static void ExportProducts(string zipFilePath)
        {
            // The GUID suffix gives each export its own staging folder.
            string tempFolder = Path.Combine(Path.GetTempPath(), "CyreraExport_" + Guid.NewGuid().ToString());

            Directory.CreateDirectory(tempFolder);
            Directory.CreateDirectory(Path.Combine(tempFolder, "Images"));

            using (AppDbContext db = new AppDbContext())
            {
                // ImagePath keeps only the file name, matching the entry name under Images in the
                // archive; Id, CreatedAt and the ordering fields are not exported.
                List<ProductExportItem> products = db.Products
                    .ToList()
                    .Select(p => new ProductExportItem
                    {
                        Name = p.Name,
                        Article = p.Article,
                        Barcode = p.Barcode,
                        ImagePath = Path.GetFileName(p.ImagePath),

                        BuyPrice = p.BuyPrice,
                        SellPrice = p.SellPrice,

                        Quantity = p.Quantity,
                        MinQuantity = p.MinQuantity,

                        Unit = p.Unit
                    })
                    .ToList();

                List<Product> productsWithImages = db.Products.ToList();

                foreach (Product product in productsWithImages)
                {
                    // Only files that exist are copied, so the JSON can name an image the archive
                    // lacks.
                    if (!string.IsNullOrWhiteSpace(product.ImagePath) && File.Exists(product.ImagePath))
                    {
                        string photoName = Path.GetFileName(product.ImagePath);
                        string newPhotoPath = Path.Combine(tempFolder, "Images", photoName);

                        File.Copy(product.ImagePath, newPhotoPath, true);
                    }
                }

                string json = JsonSerializer.Serialize(products, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                File.WriteAllText(Path.Combine(tempFolder, "products.json"), json);
            }

            // CreateFromDirectory throws when the destination already exists, so an existing file
            // at the chosen path is deleted first.
            if (File.Exists(zipFilePath))
            {
                File.Delete(zipFilePath);
            }

            // The staging folder's contents become the archive root, without the folder itself.
            ZipFile.CreateFromDirectory(tempFolder, zipFilePath);

            Directory.Delete(tempFolder, true);
        }
    }

    public class ProductExportItem
    {
        public string Name { get; set; } = "";
        public string Article { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string ImagePath { get; set; } = "";

        public decimal BuyPrice { get; set; }
        public decimal SellPrice { get; set; }

        public int Quantity { get; set; }
        public int MinQuantity { get; set; }

        public string Unit { get; set; } = "шт";
    }
}
