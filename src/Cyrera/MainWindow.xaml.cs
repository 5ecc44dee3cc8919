/*
 * Drives a WPF window for managing the product catalog: a grid of all products, a search list, an
 * edit form and a detail card. One long-lived AppDbContext serves the window's queries and saves;
 * the grid's rows are entities it tracks, so in-grid edits are persisted just by calling
 * SaveChanges. Selecting in the grid or the search list sets selectedProduct and fills the form
 * and card. Add, Save, Delete and Reset write through the context, then reload both lists and
 * refill or clear the form and card. Images are copied into a local Images folder on save, and
 * export is handed to ImportExportService.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

using Cyrera.Data;
using Cyrera.Models;
using Cyrera.Services;

namespace Cyrera
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Entities returned by this context stay tracked, so changes made to grid rows reach the
        /// database on the next SaveChanges. RefreshAdmin_Click replaces it with a new instance.
        /// </summary>
        AppDbContext db = new AppDbContext();
        /// <summary>
        /// The product the form and card currently show. Handlers that write use its Id to look the
        /// entity up again rather than saving this instance directly.
        /// </summary>
        Product? selectedProduct = null;
        /// <summary>
        /// Source file picked in the dialog, empty when none; it is copied only when a product is
        /// added or saved, then reset.
        /// </summary>
        string selectedImagePath = "";

        /// <summary>
        /// Id and sell price of the grid row as they stood at selection or edit start, refreshed
        /// after each grid save.
        /// </summary>
        decimal oldGridSellPrice = 0;
        int oldGridProductId = 0;

        public MainWindow()
        {
            InitializeComponent();

            // Creates the SQLite file and schema when absent, before the first query runs.
            db.Database.EnsureCreated();
            LoadProducts();
            // An empty search leaves the results list empty at startup.
            LoadAdminSearchResults("");
            ProductNameBox.Focus();
        }

        void LoadProducts()
        {
            // A default tracking query, so the grid's rows are the context's own Product
            // instances, sorted by name.
            ProductsGrid.ItemsSource = db.Products
                .OrderBy(x => x.Name)
                .ToList();
        }

        void LoadAdminSearchResults(string search)
        {
            search = search.Trim();

            // Whitespace-only input clears the list rather than listing every product.
            if (string.IsNullOrWhiteSpace(search))
            {
                AdminSearchResultsList.ItemsSource = null;
                return;
            }

            // AsEnumerable reads all products into memory so the culture-aware, case-insensitive
            // Contains checks run in .NET. A match in name, article or barcode qualifies. Names
            // starting with the search rank 0 and come first, then name order within each rank,
            // capped at 100 rows. Example for "bolt": "Bolt M6" ranks 0 and precedes "Anchor bolt"
            // at rank 1, though "Anchor" sorts earlier. Prices show two decimals, e.g. 12.5 as
            // "12.50", with the current culture's separator.
            var products = db.Products
                .AsEnumerable()
                .Where(p =>
                    (!string.IsNullOrEmpty(p.Name) && p.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)) ||
                    (!string.IsNullOrEmpty(p.Article) && p.Article.Contains(search, StringComparison.CurrentCultureIgnoreCase)) ||
                    (!string.IsNullOrEmpty(p.Barcode) && p.Barcode.Contains(search, StringComparison.CurrentCultureIgnoreCase)))
                .OrderBy(p =>
                    !string.IsNullOrEmpty(p.Name) && p.Name.StartsWith(search, StringComparison.CurrentCultureIgnoreCase)
                        ? 0
                        : 1)
                .ThenBy(p => p.Name)
                .Take(100)
                .ToList()
                .Select(p => new AdminProductSearchItem
                {
                    Id = p.Id,
                    Name = p.Name,
                    ArticleText = "Арт: " + p.Article,
                    BarcodeText = "Код: " + p.Barcode,
                    QuantityText = "Є: " + p.Quantity + " " + p.Unit,
                    PriceText = p.SellPrice.ToString("0.00") + " грн",
                    ImageFullPath = GetFullImagePath(p.ImagePath)
                })
                .ToList();

            // Replacing ItemsSource drops any selection, which raises SelectionChanged with no
            // item; SelectAdminSearchProduct returns early in that case.
            AdminSearchResultsList.ItemsSource = products;
        }

        /// <summary>
        /// Resolves a stored, possibly relative path against the current working directory and
        /// returns it only when the file exists; a blank path or a missing file gives an empty
        /// string.
        /// </summary>
        static string GetFullImagePath(string imagePath)
        {
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                return "";
            }

            string fullPath = Path.GetFullPath(imagePath);

            if (!File.Exists(fullPath))
            {
                return "";
            }

            return fullPath;
        }

        void AdminSearchBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Every key release, including arrows and modifiers, reruns the full in-memory search.
            LoadAdminSearchResults(AdminSearchBox.Text.Trim());
        }

        void AdminSearchResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectAdminSearchProduct();
        }

        void AdminSearchResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click reloads the already selected item, refilling the form from the entity.
            SelectAdminSearchProduct();
        }

        void SelectAdminSearchProduct()
        {
            // Results are display items, not entities, so the product is looked up again by Id.
            var item = AdminSearchResultsList.SelectedItem as AdminProductSearchItem;

            if (item == null)
            {
                return;
            }

            var product = db.Products.FirstOrDefault(p => p.Id == item.Id);

            // The product may have been deleted since the search ran.
            if (product == null)
            {
                return;
            }

            selectedProduct = product;
            FillFields(product);
            ShowProductCard(product);

            // Selecting the matching grid row raises ProductsGrid_SelectionChanged, which fills
            // the form and card again and records the grid id and price.
            foreach (var row in ProductsGrid.Items)
            {
                if (row is Product rowProduct && rowProduct.Id == product.Id)
                {
                    ProductsGrid.SelectedItem = row;
                    ProductsGrid.ScrollIntoView(row);
                    break;
                }
            }

            StatusText.Text = "Товар вибрано";
        }

        /// <summary>
        /// Only remembers the chosen file; nothing is copied until Add or Save.
        /// </summary>
        void ChooseImage_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();

            dialog.Filter = "Фото|*.jpg;*.jpeg;*.png;*.bmp";

            if (dialog.ShowDialog() == true)
            {
                selectedImagePath = dialog.FileName;
                SelectedImageText.Text = Path.GetFileName(selectedImagePath);
            }
        }

        /// <summary>
        /// Uses the current time to the second. When a stored product already has that barcode, the
        /// time moves on a second until the barcode is free. Example: 2024-03-05 14:07:09 gives
        /// "20240305140709".
        /// </summary>
        string GenerateBarcode()
        {
            DateTime time = DateTime.Now;
            string barcode = time.ToString("yyyyMMddHHmmss");

            while (db.Products.Any(p => p.Barcode == barcode))
            {
                time = time.AddSeconds(1);
                barcode = time.ToString("yyyyMMddHHmmss");
            }

            return barcode;
        }

        /// <summary>
        /// Copies the chosen image into an Images folder under the working directory with a new
        /// GUID name that keeps the original extension, e.g. "photo.png" becomes
        /// "&lt;guid&gt;.png", and returns that relative path for storage. Returns an empty string
        /// when no file was chosen. A failed copy throws out of the calling handler.
        /// </summary>
        string SaveImageIfSelected()
        {
            if (selectedImagePath == "")
            {
                return "";
            }

            Directory.CreateDirectory("Images");

            string fileName = Guid.NewGuid().ToString() + Path.GetExtension(selectedImagePath);
            string newPath = Path.Combine("Images", fileName);

            File.Copy(selectedImagePath, newPath, true);

            return newPath;
        }

        /// <summary>
        /// Validates the form in field order and stops at the first bad field, setting a status
        /// message and focusing that box. The name must be non-blank; the other four must parse,
        /// decimals using the current culture's separator. Only the format is checked, so any int
        /// or decimal value, negatives included, passes. Name and article are not returned; callers
        /// read them from the boxes again.
        /// </summary>
        bool ReadFields(out int quantity, out decimal buyPrice, out decimal sellPrice, out int minQuantity)
        {
            quantity = 0;
            buyPrice = 0;
            sellPrice = 0;
            minQuantity = 0;

            string name = ProductNameBox.Text.Trim();

            if (name == "")
            {
                StatusText.Text = "Введи назву товару";
                ProductNameBox.Focus();
                return false;
            }

            if (!int.TryParse(QuantityBox.Text.Trim(), out quantity))
            {
                StatusText.Text = "Кількість має бути числом";
                QuantityBox.Focus();
                return false;
            }

            if (!decimal.TryParse(BuyPriceBox.Text.Trim(), out buyPrice))
            {
                StatusText.Text = "Закупка має бути числом";
                BuyPriceBox.Focus();
                return false;
            }

            if (!decimal.TryParse(SellPriceBox.Text.Trim(), out sellPrice))
            {
                StatusText.Text = "Продаж має бути числом";
                SellPriceBox.Focus();
                return false;
            }

            if (!int.TryParse(MinQuantityBox.Text.Trim(), out minQuantity))
            {
                StatusText.Text = "Мінімальний залишок має бути числом";
                MinQuantityBox.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Falls back to the default unit when nothing is selected or the item's content converts
        /// to null.
        /// </summary>
        string GetSelectedUnit()
        {
            string unit = "шт";

            if (UnitBox.SelectedItem is ComboBoxItem item)
            {
                unit = item.Content.ToString() ?? "шт";
            }

            return unit;
        }

        void AddProduct_Click(object sender, RoutedEventArgs e)
        {
            if (!ReadFields(out int quantity, out decimal buyPrice, out decimal sellPrice, out int minQuantity))
            {
                return;
            }

            // The image is copied before the row is inserted, so a failed copy leaves the database
            // unchanged.
            string imagePath = SaveImageIfSelected();

            Product product = new Product();

            product.Name = ProductNameBox.Text.Trim();
            product.Article = ArticleBox.Text.Trim();
            product.Barcode = GenerateBarcode();
            product.ImagePath = imagePath;
            product.Quantity = quantity;
            product.Unit = GetSelectedUnit();
            product.BuyPrice = buyPrice;
            product.SellPrice = sellPrice;
            product.MinQuantity = minQuantity;
            product.CreatedAt = DateTime.Now;

            db.Products.Add(product);
            // SaveChanges assigns the generated Id to the tracked instance, which then becomes the
            // selection.
            db.SaveChanges();

            selectedProduct = product;

            // Reloading both lists shows the new row in name order and in any current search.
            LoadProducts();
            LoadAdminSearchResults(AdminSearchBox.Text.Trim());
            FillFields(product);
            ShowProductCard(product);

            SelectedImageText.Text = "Фото можна замінити";
            selectedImagePath = "";

            StatusText.Text = "Товар додано";
        }

        void SaveEdit_Click(object sender, RoutedEventArgs e)
        {
            if (selectedProduct == null)
            {
                StatusText.Text = "Вибери товар у таблиці або через пошук";
                return;
            }

            // Looked up by Id through the current context, which Refresh may have replaced since
            // selectedProduct was set; with the same context, tracking returns the same instance.
            Product? product = db.Products.FirstOrDefault(p => p.Id == selectedProduct.Id);

            if (product == null)
            {
                StatusText.Text = "Товар не знайдено";
                return;
            }

            // Fields are validated before anything is assigned, so a bad value leaves the entity
            // unchanged.
            if (!ReadFields(out int quantity, out decimal buyPrice, out decimal sellPrice, out int minQuantity))
            {
                return;
            }

            product.Name = ProductNameBox.Text.Trim();
            product.Article = ArticleBox.Text.Trim();
            product.Quantity = quantity;
            product.Unit = GetSelectedUnit();
            product.BuyPrice = buyPrice;
            product.SellPrice = sellPrice;
            product.MinQuantity = minQuantity;

            // A newly chosen image replaces the stored path; otherwise the old path is kept.
            string imagePath = SaveImageIfSelected();

            if (imagePath != "")
            {
                product.ImagePath = imagePath;
            }

            db.SaveChanges();

            selectedProduct = product;

            LoadProducts();
            LoadAdminSearchResults(AdminSearchBox.Text.Trim());
            FillFields(product);
            ShowProductCard(product);

            SelectedImageText.Text = "Фото можна замінити";
            selectedImagePath = "";

            StatusText.Text = "Зміни збережено";
        }

        void ResetQuantity_Click(object sender, RoutedEventArgs e)
        {
            // Two separate confirmations must both be Yes before any quantity changes.
            MessageBoxResult firstResult = MessageBox.Show(
                "Ти точно хочеш обнулити кількість ВСІХ товарів?\n\nПісля цього у всіх товарах кількість стане 0.",
                "Обнулення всіх товарів",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning
            );

            if (firstResult != MessageBoxResult.Yes)
            {
                return;
            }

            MessageBoxResult secondResult = MessageBox.Show(
                "Останнє підтвердження.\n\nОбнулити ВСІ товари?",
                "Підтвердження",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning
            );

            if (secondResult != MessageBoxResult.Yes)
            {
                return;
            }

            // Every product is loaded and zeroed, then written in one SaveChanges.
            List<Product> products = db.Products.ToList();

            foreach (Product product in products)
            {
                product.Quantity = 0;
            }

            db.SaveChanges();

            selectedProduct = null;

            LoadProducts();
            LoadAdminSearchResults(AdminSearchBox.Text.Trim());
            ClearFields();
            ClearProductCard();

            StatusText.Text = "Обнулено всі товари";
        }

        void DeleteProduct_Click(object sender, RoutedEventArgs e)
        {
            if (selectedProduct == null)
            {
                StatusText.Text = "Вибери товар у таблиці або через пошук";
                return;
            }

            MessageBoxResult dialogResult = MessageBox.Show(
                "Видалити товар?\n\n" + selectedProduct.Name,
                "Підтвердження",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question
            );

            if (dialogResult != MessageBoxResult.Yes)
            {
                return;
            }

            // If the product is already gone, nothing is removed, but the selection and form are
            // still cleared.
            Product? product = db.Products.FirstOrDefault(p => p.Id == selectedProduct.Id);

            if (product != null)
            {
                db.Products.Remove(product);
                db.SaveChanges();
            }

            selectedProduct = null;

            LoadProducts();
            LoadAdminSearchResults(AdminSearchBox.Text.Trim());
            ClearFields();
            ClearProductCard();

            StatusText.Text = "Товар видалено";
        }

        void RefreshAdmin_Click(object sender, RoutedEventArgs e)
        {
            // A new context forgets every tracked entity and any unsaved grid edits, so the reload
            // reads current rows. Later handlers look up by Id, so a selectedProduct from the old
            // context still resolves.
            db = new AppDbContext();
            LoadProducts();
            LoadAdminSearchResults(AdminSearchBox.Text.Trim());
            StatusText.Text = "Оновлено";
        }

        void ExportProducts_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();

            dialog.Filter = "Cyrera export file|*.zip";
            // The suggested name carries the date and time to the minute; the filter makes the
            // dialog add the .zip extension.
            dialog.FileName = "CyreraExport_" + DateTime.Now.ToString("dd_MM_yyyy_HH_mm");

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // Any failure during export is shown in a dialog, and the status text is then left
            // unchanged.
            try
            {
                ImportExportService.ExportProducts(dialog.FileName);

                MessageBox.Show(
                    "Експорт товарів готовий.\n\n" + dialog.FileName,
                    "Експорт",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );

                StatusText.Text = "Експорт готовий";
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Помилка експорту:\n" + ex.Message,
                    "Експорт",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Runs for user clicks and for programmatic selection from SelectAdminSearchProduct. When
        /// the grid selection is cleared, for instance by a reload, selectedProduct becomes null
        /// while the form and card keep their contents.
        /// </summary>
        void ProductsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            selectedProduct = ProductsGrid.SelectedItem as Product;

            if (selectedProduct == null)
            {
                return;
            }

            oldGridProductId = selectedProduct.Id;
            oldGridSellPrice = selectedProduct.SellPrice;

            FillFields(selectedProduct);
            ShowProductCard(selectedProduct);

            StatusText.Text = "Товар вибрано";
        }

        /// <summary>
        /// Captures the id and price of the row about to be edited.
        /// </summary>
        void ProductsGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            Product? product = e.Row.Item as Product;

            if (product == null)
            {
                return;
            }

            oldGridProductId = product.Id;
            oldGridSellPrice = product.SellPrice;
        }

        /// <summary>
        /// Only committed edits are saved; a cancelled edit returns early.
        /// </summary>
        void ProductsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit)
            {
                return;
            }

            Product? product = e.Row.Item as Product;

            if (product == null)
            {
                return;
            }

            // Deferred to background priority because CellEditEnding fires before the binding
            // writes the new value into the Product; once the edit has finished, the tracked
            // entity holds it and SaveChanges persists it. On a save error the message is shown
            // and the change stays pending in the context.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    db.SaveChanges();

                    oldGridProductId = product.Id;
                    oldGridSellPrice = product.SellPrice;

                    selectedProduct = product;
                    FillFields(product);
                    ShowProductCard(product);

                    // The search list is rebuilt so its labels show the edited values.
                    LoadAdminSearchResults(AdminSearchBox.Text.Trim());

                    StatusText.Text = "Зміни в таблиці збережено";
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Помилка збереження:\n" + ex.Message,
                        "Помилка",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Colors each row by stock: zero is red, up to three above the minimum is amber, anything
        /// more is green. Example with MinQuantity 5: quantity 8 is amber, 9 green, 0 red. Every
        /// branch assigns a brush, so a reused row never keeps another product's color.
        /// </summary>
        void ProductsGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            if (e.Row.Item is Product product)
            {
                if (product.Quantity == 0)
                {
                    e.Row.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(255, 180, 180)
                    );
                }
                else if (product.Quantity <= product.MinQuantity + 3)
                {
                    e.Row.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(255, 230, 180)
                    );
                }
                else
                {
                    e.Row.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(210, 255, 210)
                    );
                }
            }
        }

        /// <summary>
        /// Loads a product into the form; prices show two decimals, e.g. 7.5 as "7.50". Any unit
        /// other than "м" selects the first unit entry. Also discards a pending image choice.
        /// </summary>
        void FillFields(Product product)
        {
            ProductNameBox.Text = product.Name;
            ArticleBox.Text = product.Article;
            QuantityBox.Text = product.Quantity.ToString();

            if (product.Unit == "м")
            {
                UnitBox.SelectedIndex = 1;
            }
            else
            {
                UnitBox.SelectedIndex = 0;
            }

            BuyPriceBox.Text = product.BuyPrice.ToString("0.00");
            SellPriceBox.Text = product.SellPrice.ToString("0.00");

            MinQuantityBox.Text = product.MinQuantity.ToString();

            SelectedImageText.Text = "Фото можна замінити";
            selectedImagePath = "";
        }

        /// <summary>
        /// Resets the form for a new entry, discarding any pending image choice.
        /// </summary>
        void ClearFields()
        {
            ProductNameBox.Text = "";
            ArticleBox.Text = "";
            QuantityBox.Text = "";
            BuyPriceBox.Text = "";
            SellPriceBox.Text = "";
            MinQuantityBox.Text = "";
            SelectedImageText.Text = "Фото не вибрано";
            selectedImagePath = "";

            UnitBox.SelectedIndex = 0;

            ProductNameBox.Focus();
        }

        /// <summary>
        /// Fills the detail card; profit is sell minus buy price per unit, not multiplied by
        /// quantity, e.g. 120.00 - 85.50 = 34.50, and can be negative.
        /// </summary>
        void ShowProductCard(Product product)
        {
            decimal profit = product.SellPrice - product.BuyPrice;

            DetailName.Text = product.Name;
            DetailArticle.Text = product.Article;
            DetailBarcode.Text = product.Barcode;
            DetailQuantity.Text = product.Quantity + " " + product.Unit;
            DetailSellPrice.Text = product.SellPrice.ToString("0.00") + " грн";
            DetailBuyPrice.Text = product.BuyPrice.ToString("0.00") + " грн";
            DetailProfit.Text = profit.ToString("0.00") + " грн";

            ShowProductImage(product.ImagePath);
        }

        void ClearProductCard()
        {
            ProductImage.Source = null;
            NoImageText.Text = "Фото товару";

            DetailName.Text = "";
            DetailArticle.Text = "";
            DetailBarcode.Text = "";
            DetailQuantity.Text = "";
            DetailSellPrice.Text = "";
            DetailBuyPrice.Text = "";
            DetailProfit.Text = "";
        }

        void ShowProductImage(string imagePath)
        {
            ProductImage.Source = null;

            // A blank or missing path shows the no-photo text instead of throwing.
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            {
                NoImageText.Text = "Фото нема";
                return;
            }

            var bitmap = new System.Windows.Media.Imaging.BitmapImage();

            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the image file is not kept open
            // afterwards.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // Uri needs an absolute path; a stored relative path resolves against the working
            // directory.
            bitmap.UriSource = new Uri(Path.GetFullPath(imagePath));
            bitmap.EndInit();

            ProductImage.Source = bitmap;
            NoImageText.Text = "";
        }
    }
}
