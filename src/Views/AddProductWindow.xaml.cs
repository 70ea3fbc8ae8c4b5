/*
 * A WPF dialog that gathers a product's fields, checks them, turns the typed category and
 * subcategory names into ids (creating any that are missing through CategoryBLL) and saves the
 * product through ProductBLL. The parameterless constructor loads the categories and binds two
 * observable name lists to the combo boxes. The edit constructor runs that first and then fills
 * the fields from an existing Product. On Save, ValidateInputs parses the numbers and the form is
 * copied into CreatedProduct. HandleCategoryAndSubCategory then sets the ids, and the window
 * returns DialogResult true only if the save reports success.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalnoRix.BusinessLogic;
using ZalnoRix.Business;
using ZalnoRix.Models;
using ZalnoRix.Helpers;

namespace ZalnoRix.Views
{
    public partial class AddProductWindow : Window
    {
        /// <summary>
        /// In edit mode this holds the object passed to the constructor, so Save writes into the
        /// caller's instance in place. In new mode it stays null until Save creates it.
        /// </summary>
        public Product CreatedProduct { get; private set; }

        /// <summary>
        /// Full category records are kept so that a name shown in the combo can be mapped back to
        /// its id. HandleCategoryAndSubCategory appends newly created categories to this list.
        /// </summary>
        private List<Category> _categories = new List<Category>();
        /// <summary>
        /// Bound as ItemsSource, so clearing and refilling these lists updates the combo boxes
        /// without binding them again.
        /// </summary>
        private ObservableCollection<string> _categoryNames = new ObservableCollection<string>();
        private ObservableCollection<string> _subCategoryNames = new ObservableCollection<string>();

        // Default Constructor (New Product)
        public AddProductWindow()
        {
            InitializeComponent();
            InitializeWindow();
        }

        // Constructor with Product (Edit Mode)
        public AddProductWindow(Product productToEdit) : this()
        {
            // A null product leaves the blank new-product form as built by the chained
            // constructor.
            if (productToEdit == null) return;

             try {
                 CreatedProduct = productToEdit;
                 this.Title = $"Edit Product: {productToEdit.Name}";
                 txtName.Text = productToEdit.Name;
                 txtSku.Text = productToEdit.Sku;
                 txtBarcode.Text = productToEdit.Barcode;
                 // Remember: txtPrice is the Sales Price, txtCostPrice for Inventory
                 txtPrice.Text = productToEdit.UnitPrice.ToString("0.00", CultureInfo.InvariantCulture);
                 if (txtCostPrice != null) txtCostPrice.Text = productToEdit.CostPrice.ToString("0.00", CultureInfo.InvariantCulture);
                 txtStock.Text = productToEdit.StockQuantity.ToString();
                 chkTaxable.IsChecked = productToEdit.IsTaxable;
                 // A stored DateTime.MinValue is treated as "no date", so the DatePicker shows
                 // empty instead of year 0001.
                 dpExpiryDate.SelectedDate = (productToEdit.ExpiryDate.HasValue && productToEdit.ExpiryDate.Value > DateTime.MinValue) 
                                              ? productToEdit.ExpiryDate 
                                              : null;

                // The selection only takes effect if the name is one of the loaded category names.
                if (!string.IsNullOrEmpty(productToEdit.Category))
                    cmbCategory.SelectedItem = productToEdit.Category;

                // Subcategories are loaded directly from the stored id so the list matches the
                // saved category even if the name lookup above found nothing.
                if (productToEdit.CategoryId > 0)
                {
                    LoadSubCategories(productToEdit.CategoryId);
                    cmbSubCategory.Text = productToEdit.SubCategory; // Use Text because of IsEditable
                }
             } catch (Exception ex) {
                 // On failure the window still opens, with whatever fields were filled before the
                 // exception.
                 Logger.Error("Error loading product for edit", ex);
             }
        }

        private void InitializeWindow()
        {
            LoadCategories();
            cmbCategory.ItemsSource = _categoryNames;
            cmbSubCategory.ItemsSource = _subCategoryNames;
        }

        private void LoadCategories()
        {
            var cats = CategoryBLL.GetAllCategories();
            // A null result becomes an empty list, so the later FirstOrDefault lookups on
            // _categories do not fail.
            _categories = cats ?? new List<Category>();
            
            _categoryNames.Clear();
            foreach (var cat in _categories)
            {
                // Categories with an empty name are kept in _categories but never shown in the
                // combo.
                if (!string.IsNullOrEmpty(cat.Name))
                    _categoryNames.Add(cat.Name);
            }
        }

        private void LoadSubCategories(int categoryId)
        {
            _subCategoryNames.Clear();
            // An id of zero or less means no stored category, so the subcategory list is simply
            // left empty.
            if (categoryId <= 0) return;

            var subcats = CategoryBLL.GetSubCategoriesByCategory(categoryId);
            if (subcats != null)
            {
                foreach (var sub in subcats)
                {
                    if (!string.IsNullOrEmpty(sub.Name))
                        _subCategoryNames.Add(sub.Name);
                }
            }
        }

        private void CmbCategory_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (cmbCategory.SelectedItem != null)
            {
                // Matches by exact, case-sensitive name. If two categories share a name, the first
                // one wins.
                var selectedCat = _categories.FirstOrDefault(c => c.Name == cmbCategory.SelectedItem.ToString());
                if (selectedCat != null)
                {
                    LoadSubCategories(selectedCat.Id);
                }
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            decimal salePrice, costPrice;
            int qty;

            // ValidateInputs shows its own message on failure, and the window stays open for
            // correction.
            if (!ValidateInputs(out salePrice, out costPrice, out qty)) return;

            try
            {
                // 1. Initialize or Update Product Object
                if (CreatedProduct == null) CreatedProduct = new Product();

                CreatedProduct.Name = txtName.Text.Trim();
                CreatedProduct.Sku = txtSku.Text.Trim();
                CreatedProduct.Barcode = txtBarcode.Text.Trim();
                
                CreatedProduct.UnitPrice = salePrice;
                CreatedProduct.CostPrice = costPrice; // Saving to Inventory
                CreatedProduct.StockQuantity = qty;
                CreatedProduct.ExpiryDate = dpExpiryDate.SelectedDate;
                CreatedProduct.IsTaxable = chkTaxable.IsChecked ?? false;
                // The rate is stored as a percentage number (7.5), matching the 0.075 factor used
                // in the margin check.
                CreatedProduct.TaxRate = CreatedProduct.IsTaxable ? 7.5m : 0m;

                // 2. Handle Category and Sub-Category Logic
                HandleCategoryAndSubCategory();

                // 3. Persist to Database
                bool success = ProductBLL.SaveProduct(CreatedProduct);
                
                if (success)
                {
                    this.DialogResult = true;
                    this.Close();
                }
                else
                {
                    // A failed save leaves CreatedProduct holding the edited values, and any
                    // category or subcategory created just before it remains.
                    MessageBox.Show("Failed to save product to database. Please check your connection.", 
                                    "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Save Product Click Error", ex);
                MessageBox.Show($"Save Error: {ex.Message}");
            }
        }

        private void HandleCategoryAndSubCategory()
        {
            if (CreatedProduct == null) return;

            // An empty category becomes "General". A null subcategory text becomes "None", but an
            // empty one stays "" and later skips subcategory creation.
            string catName = string.IsNullOrWhiteSpace(cmbCategory.Text) ? "General" : cmbCategory.Text.Trim();
            string subName = cmbSubCategory.Text?.Trim() ?? "None";
            
            // --- Ensure Category Exists ---
            var existingCat = _categories.FirstOrDefault(c => c.Name.Equals(catName, StringComparison.OrdinalIgnoreCase));
            // The match ignores case, so typing "dairy" reuses the "Dairy" id while Category keeps
            // the typed casing.
            if (existingCat == null)
            {
                var newCat = new Category { Name = catName };
                CategoryBLL.AddCategory(newCat); 
                // The id is read from newCat after AddCategory, so it is whatever that call
                // assigned to the object.
                CreatedProduct.CategoryId = newCat.Id;
                // Added to the cache so a second save from this window finds the category instead
                // of adding it again.
                _categories.Add(newCat);
            }
            else
            {
                CreatedProduct.CategoryId = existingCat.Id;
            }
            
            // String name fallback
            CreatedProduct.Category = catName;

            // --- Ensure SubCategory Exists ---
            var subcategories = CategoryBLL.GetSubCategoriesByCategory(CreatedProduct.CategoryId);
            // Subcategories are fetched fresh for the resolved id rather than taken from the
            // combo's list, and are matched ignoring case.
            var existingSub = subcategories.FirstOrDefault(s => s.Name.Equals(subName, StringComparison.OrdinalIgnoreCase));
            
            // With an empty name nothing is created, and SubCategoryId keeps whatever it held
            // before.
            if (existingSub == null && !string.IsNullOrEmpty(subName))
            {
                var newSub = new SubCategory { Name = subName, CategoryId = CreatedProduct.CategoryId };
                CategoryBLL.AddSubCategory(newSub);
                CreatedProduct.SubCategoryId = newSub.Id;
            }
            else if (existingSub != null)
            {
                CreatedProduct.SubCategoryId = existingSub.Id;
            }
            
            CreatedProduct.SubCategory = subName;
        }

        private bool ValidateInputs(out decimal salePrice, out decimal costPrice, out int qty)
        {
            // The out values are zeroed because C# requires them to be assigned before any of the
            // early returns.
            salePrice = 0;
            costPrice = 0;
            qty = 0;

            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                MessageBox.Show("Product Name is required.", "Validation Error");
                return false;
            }

            // Commas are stripped and the text is parsed with the invariant culture, e.g.
            // "1,250.50" becomes 1250.50.
            if (!decimal.TryParse(txtPrice.Text.Trim().Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out salePrice))
            {
                MessageBox.Show("Invalid Selling Price format.", "Entry Error");
                return false;
            }

            // When there is no cost-price box, "0" is parsed, giving a cost of zero.
            if (!decimal.TryParse((txtCostPrice?.Text ?? "0").Trim().Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out costPrice))
            {
                MessageBox.Show("Invalid Cost Price format.", "Entry Error");
                return false;
            }

            // --- Profit Margin Safety Check ---
            decimal taxAmount = chkTaxable.IsChecked == true ? (salePrice * 0.075m) : 0m;
            // Tax is taken as 7.5% of the sale price itself. Example: sale 100 with tax 7.50 gives
            // net 92.50, so a cost of 95 triggers the warning.
            decimal netRevenue = salePrice - taxAmount;

            if (netRevenue < costPrice)
            {
                var confirm = MessageBox.Show(
                    $"Warning: After 7.5% VAT (₦{taxAmount:N2}), your net revenue is ₦{netRevenue:N2}, " +
                    $"which is less than your Cost Price (₦{costPrice:N2}).\n\n" +
                    "This product will result in a LOSS. Do you want to save anyway?", 
                    "Profit Margin Warning", 
                    MessageBoxButton.YesNo, 
                    MessageBoxImage.Exclamation);

                // Yes continues to the stock check, so a user can accept the loss and still fail
                // on the stock field.
                if (confirm == MessageBoxResult.No) return false;
            }

            // The stock text is parsed with the current culture and is not trimmed first.
            if (!int.TryParse(txtStock.Text, out qty))
            {
                MessageBox.Show("Invalid Stock quantity. Please enter a whole number.", "Entry Error");
                return false;
            }

            return true;
        }
        /// <summary>
        /// Each typed chunk must be a single digit or '.', so minus signs and multi-character input
        /// are rejected.
        /// </summary>
        private void TxtPrice_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only allow digits and one decimal point
            e.Handled = !Regex.IsMatch(e.Text, @"^[0-9.]$");
            
            // Prevent double decimal points
            var textBox = (TextBox)sender;
            if (e.Text == "." && textBox.Text.Contains("."))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// This pattern is not anchored, so any input containing a digit is accepted.
        /// </summary>
        private void TxtStock_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only allow digits for integers
            e.Handled = !Regex.IsMatch(e.Text, @"[\d]");
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult ends a window shown with ShowDialog, so no Close call follows
            // here.
            this.DialogResult = false;
        }
    }
}
