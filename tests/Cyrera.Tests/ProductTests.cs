/*
 * Checks the stock status text a product reports from its order mark and quantity thresholds.
 */
using Cyrera.Models;
using Xunit;

namespace Cyrera.Tests
{
    public class ProductTests
    {
        [Fact]
        public void StockStatus_OrderMarkWins_ThenMinQuantityDecides()
        {
            Assert.Equal("ЗАМОВЛЕНО", new Product { IsOrdered = true, Quantity = 0, MinQuantity = 2 }.StockStatus);
            // A quantity equal to MinQuantity already counts as needing an order.
            Assert.Equal("ПОТРІБНО ЗАМОВИТИ", new Product { Quantity = 2, MinQuantity = 2 }.StockStatus);
            Assert.Equal("Достатньо", new Product { Quantity = 3, MinQuantity = 2 }.StockStatus);
        }
    }
}
