/*
 * Checks that exporting products writes a zip with a products.json entry for every product plus
 * copies of the photos that exist, replacing any file already at the target path. The test runs in
 * a fresh temporary working directory so relative Images paths resolve there, then restores the
 * previous directory and deletes the temporary one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Cyrera.Data;
using Cyrera.Models;
using Cyrera.Services;
using Xunit;

namespace Cyrera.Tests
{
    public class ExportTests
    {
        [Fact]
        public void ExportProducts_WritesJsonAndExistingPhotos_ReplacingTheOldZip()
        {
            string previousDirectory = Directory.GetCurrentDirectory();
            string workDirectory = Path.Combine(Path.GetTempPath(), "CyreraTest_" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(workDirectory, "Images"));
            // Relative paths below, including the photoPath stored in the product, resolve against
            // this directory.
            Directory.SetCurrentDirectory(workDirectory);

            try
            {
                string photoPath = Path.Combine("Images", "photo.png");
                File.WriteAllBytes(photoPath, new byte[] { 1, 2, 3 });

                using (AppDbContext db = new AppDbContext())
                {
                    db.Database.EnsureCreated();
                    db.Products.Add(new Product
                    {
                        Name = "Кабель", Article = "K-1", Barcode = "20240305140709", ImagePath = photoPath,
                        BuyPrice = 85.50m, SellPrice = 120m, Quantity = 7, MinQuantity = 2, Unit = "м"
                    });
                    // This product's photo is never created, so the archive should hold no entry
                    // for it.
                    db.Products.Add(new Product { Name = "Лампа", ImagePath = Path.Combine("Images", "gone.png") });
                    db.SaveChanges();
                }

                string zipPath = Path.Combine(workDirectory, "export.zip");
                // Non-zip content here makes OpenRead below fail unless the export replaces the
                // file rather than adding to it.
                File.WriteAllText(zipPath, "old file");

                ImportExportService.ExportProducts(zipPath);

                using ZipArchive zip = ZipFile.OpenRead(zipPath);
                // Ordinal sorting makes the check independent of entry order; entry names use
                // forward slashes.
                Assert.Equal(new[] { "Images/photo.png", "products.json" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));

                using Stream photo = zip.GetEntry("Images/photo.png")!.Open();
                using MemoryStream photoBytes = new MemoryStream();
                photo.CopyTo(photoBytes);
                Assert.Equal(new byte[] { 1, 2, 3 }, photoBytes.ToArray());

                using Stream json = zip.GetEntry("products.json")!.Open();
                List<ProductExportItem> items = JsonSerializer.Deserialize<List<ProductExportItem>>(json)!;
                Assert.Equal(2, items.Count);

                ProductExportItem cable = items.Single(i => i.Name == "Кабель");
                // The exported ImagePath keeps only the file name, without the Images folder.
                Assert.Equal(("K-1", "20240305140709", "photo.png"), (cable.Article, cable.Barcode, cable.ImagePath));
                Assert.Equal((85.50m, 120m, 7, 2, "м"), (cable.BuyPrice, cable.SellPrice, cable.Quantity, cable.MinQuantity, cable.Unit));
                Assert.Equal("gone.png", items.Single(i => i.Name == "Лампа").ImagePath);
            }
            finally
            {
                Directory.SetCurrentDirectory(previousDirectory);
                // Clearing pooled SQLite connections releases their file handles so the directory
                // can be deleted.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                Directory.Delete(workDirectory, true);
            }
        }
    }
}
