/*
 * Entity for a stocked item, persisted through AppDbContext, with two read-only stock flags
 * derived from its counts.
 */
using System;

namespace Cyrera.Models
{
    public class Product
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Article { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string ImagePath { get; set; } = "";

        public decimal BuyPrice { get; set; }
        public decimal SellPrice { get; set; }

        public int Quantity { get; set; }
        public int MinQuantity { get; set; }

        public string Unit { get; set; } = "шт";
        public bool IsOrdered { get; set; }
        public DateTime? OrderedAt { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        /// <summary>
        /// True when quantity is at or below the minimum, e.g. 3 with a minimum of 3.
        /// </summary>
        public bool IsLowStock => Quantity <= MinQuantity;

        /// <summary>
        /// An ordered product reports the ordered status even when low; otherwise the same
        /// low-stock test as IsLowStock chooses between the two remaining texts.
        /// </summary>
        public string StockStatus
        {
            get
            {
                if (IsOrdered)
                {
                    return "ЗАМОВЛЕНО";
                }

                if (Quantity <= MinQuantity)
                {
                    return "ПОТРІБНО ЗАМОВИТИ";
                }

                return "Достатньо";
            }
        }
    }
}
