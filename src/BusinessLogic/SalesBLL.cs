using System;
using System.Collections.Generic;
using System.Linq;
using ZalnoRix.DataAccess;
using ZalnoRix.Models;
using ZalnoRix.Helpers;

namespace ZalnoRix.BusinessLogic
{
    public class SalesBLL
    {
        /// <summary>
        /// Converts a Product to a SaleItem.
        /// </summary>
        public static SaleItem GetSaleItemFromProduct(Product product)
        {
            if (product == null)
            {
                throw new ArgumentNullException(nameof(product));
            }

            // A taxable product with no positive rate gets 7.5; a non-taxable one gets 0. Quantity
            // starts at 1, and TaxAmount and Total are left unset.
            return new SaleItem
            {
                ProductId = product.Id,
                ProductName = product.Name,
                UnitPrice = product.UnitPrice,
                // Capture the cost for accurate P&L
                CostPrice = product.CostPrice,
                IsTaxable = product.IsTaxable,
                // Default VAT to 7.5% when product is taxable
                TaxRate = product.IsTaxable ? (product.TaxRate > 0 ? product.TaxRate : 7.5m) : 0,
                Quantity = 1,
                // Preserve CategoryId for sales reports
                CategoryId = product.CategoryId // Capture CategoryId for analytics
            };
        }

        /// <summary>
        /// Processes a complete sale transaction.
        /// </summary>
        public int ProcessSale(Sale sale)
        {
            if (sale == null) throw new ArgumentNullException(nameof(sale));

            // The lock check runs before item validation, so a locked system rejects every sale;
            // both checks throw to the caller instead of returning 0.
            if (ActivationBLL.IsSystemLocked())
            {
                Logger.Warn("SalesBLL: Sale blocked due to system lockout or expired trial.");
                throw new InvalidOperationException("Transaction blocked. Please activate your software to continue.");
            }

            if (sale.Items == null || !sale.Items.Any())
            {
                throw new InvalidOperationException("Cannot process a sale with no items.");
            }

            // Ensure taxable items have valid tax rates (7.5% fallback) and link items back to sale
            foreach (var item in sale.Items)
            {
                // The same 7.5 fallback is applied again for items built without
                // GetSaleItemFromProduct. Only the rate changes; TaxAmount and Total keep their
                // stored values, and those feed the sums below.
                if (item.IsTaxable && item.TaxRate <= 0)
                {
                    item.TaxRate = 7.5m;
                }
                item.ParentSale = sale; // Critical: Ensure SaleDAL persists PaymentStatus and PaymentMethod across items
            }

            // Recalculate totals to ensure accuracy
            sale.TaxTotal = sale.Items.Sum(i => i.TaxAmount);
            // Sale totals are always overwritten from the items, so whatever the caller set
            // beforehand is discarded.
            sale.TotalAmount = sale.Items.Sum(i => i.Total);
            
            // Re-calculate and notify profit
            sale.NotifySaleProfitChanged();
            
            // Mark for sync
            sale.IsSynced = false; 

            // From here on, any exception is logged and reported as a return value of 0 instead of
            // being thrown.
            try
            {
                // CRM automation
                // Logic: 
                // 1. If Walking Customer & ShouldSaveToCRM -> Create automatically
                // 2. Else -> Record snapshot only
                if (!sale.CustomerId.HasValue && !string.IsNullOrWhiteSpace(sale.CustomerName) && sale.ShouldSaveToCRM)
                {
                    // The inner catch lets the sale still be saved when customer creation fails,
                    // just without a CustomerId.
                    try 
                    {
                        // Create customer
                        int newCustId = CustomerDAL.CreateCustomer(sale.CustomerName ?? "Unknown Customer", sale.PhoneNumber);
                        // A non-positive id leaves CustomerId unset and the name stays only as a
                        // snapshot on the sale.
                        if (newCustId > 0)
                        {
                            sale.CustomerId = newCustId;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Log error but continue with sale to avoid blocking POS
                        Logger.Error("SalesBLL: Failed to auto-create customer.", ex);
                    }
                }

                // Runs after customer creation so that a newly created CustomerId is stored with
                // the sale.
                int newSaleId = SaleDAL.AddSale(sale);

                // A zero or negative id from AddSale is returned as is and no cloud push starts.
                if (newSaleId > 0)
                {
                    // Set before the background task starts, so the task and the caller both see
                    // the stored id.
                    sale.Id = newSaleId; // Update sale object with new ID
                    
                    // Asynchronously sync this sale to Cloud immediately
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        // The task is not awaited: ProcessSale returns at once, and this catch
                        // keeps a failed push from escaping as an unobserved exception.
                        try 
                        {
                            if (Bootstrapper.CloudService != null)
                            {
                                string cloudId = await Bootstrapper.CloudService.SyncSaleToCloud(sale);
                                if (!string.IsNullOrEmpty(cloudId))
                                {
                                    // The local row is marked synced before the in-memory sale, so
                                    // the stored record reflects the push even if the object is
                                    // later discarded.
                                    SaleDAL.UpdateSyncStatus(newSaleId, true, cloudId);
                                    sale.CloudId = cloudId;
                                    sale.IsSynced = true;
                                    Logger.Info($"SalesBLL: Sale {newSaleId} synced successfully. CloudId: {cloudId}");
                                }
                                else
                                {
                                    // An empty id leaves IsSynced false, so the sale stays in the
                                    // unsynced set for the periodic push.
                                    Logger.Warn($"SalesBLL: Sale {newSaleId} saved locally but Cloud Sync returned no ID (likely offline).");
                                }
                            }
                        }
                        catch (Exception cloudEx) 
                        {
                            Logger.Error($"SalesBLL: Background Cloud Sync failed for Sale {newSaleId}.", cloudEx);
                            // Sale is already in SQLite with IsSynced=0, so background sync will pick it up later.
                        }
                    });
                }
                return newSaleId;
            }
            catch (Exception ex)
            {
                Logger.Error("SalesBLL: Error processing sale.", ex);
                return 0;
            }
        }

        public List<Sale> GetCustomerSales(int customerId)
        {
            // Non-positive ids return an empty list without touching the database.
            if (customerId <= 0) return new List<Sale>();
            try
            {
                var sales = SaleDAL.GetSalesByCustomerId(customerId);
                foreach (var s in sales)
                {
                    // Items are loaded with one query per sale.
                    s.Items = GetSaleItems(s.Id);
                    // Link items back for tax/net calculations
                    if (s.Items != null)
                    {
                        foreach(var item in s.Items) item.ParentSale = s;
                    }
                }
                return sales;
            }
            catch (Exception ex)
            {
                Logger.Error($"SalesBLL: Error fetching sales for customer {customerId}", ex);
                return new List<Sale>();
            }
        }

        public List<DebtPayment> GetCustomerPayments(int customerId)
        {
            if (customerId <= 0) return new List<DebtPayment>();
            try
            {
                // Uses DebtDAL for payment history
                return DebtDAL.GetPaymentHistoryByCustomer(customerId);
            }
            catch (Exception ex)
            {
                Logger.Error($"SalesBLL: Error fetching payments for customer {customerId}", ex);
                return new List<DebtPayment>();
            }
        }

        /// <summary>
        /// Retrieves a sale by its ID.
        /// </summary>
        public Sale GetSaleById(int saleId)
        {
            if (saleId <= 0) return null;
            try
            {
                var sale = SaleDAL.GetSaleById(saleId);
                if (sale != null)
                {
                    // Automatically load items for the returned sale
                    sale.Items = GetSaleItems(saleId);
                    
                    // Set back-reference for items so they can calculate taxes/totals if needed
                    if (sale.Items != null)
                    {
                        foreach (var item in sale.Items)
                        {
                            item.ParentSale = sale;
                        }
                    }
                }
                return sale;
            }
            catch (Exception ex)
            {
                Logger.Error($"SalesBLL: Error retrieving sale {saleId}", ex);
                return null;
            }
        }

        /// <summary>
        /// Retrieves sale items for a specific sale.
        /// </summary>
        /// <param name="saleId">The sale ID</param>
        /// <returns>List of sale items</returns>
        public List<SaleItem> GetSaleItems(int saleId)
        {
            if (saleId <= 0)
                return new List<SaleItem>();

            try
            {
                // A null result becomes an empty list, so callers can iterate without a null
                // check.
                return SaleDAL.GetSaleItems(saleId) ?? new List<SaleItem>();
            }
            catch (Exception ex)
            {
                Logger.Error($"SalesBLL: Error fetching items for sale {saleId}", ex);
                return new List<SaleItem>();
            }
        }

        /// <summary>
        /// Gets sales history within a date range.
        /// </summary>
        /// <param name="from">Start date</param>
        /// <param name="to">End date</param>
        /// <returns>List of sales</returns>
        public List<Sale> GetSalesHistory(DateTime from, DateTime to)
        {
            try
            {
                // The DAL result passes straight through; only an exception is turned into an
                // empty list.
                return SaleDAL.GetSales(from, to);
            }
            catch (Exception ex)
            {
                Logger.Error("SalesBLL: Error fetching sales history.", ex);
                return new List<Sale>();
            }
        }
    }
}
