/*
 * Tests two sales rules directly, without starting the app. The first runs a product list through
 * `Distinct` with `PluDetailComparer` and checks which entries remain. The second builds a product
 * row view model, calls `Update` with another product, and checks that the rank-change image
 * follows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManagerAPP.Model.ObvivoDTO.Sales;
using Xunit;

namespace ManagerAPP.Tests
{
    public class SalesRulesTests
    {
        [Fact]
        public void TopFlopListKeepsTheFirstEntryOfEachProductNumber()
        {
            // BackgroundTask stores topflop lists through Distinct(new PluDetailComparer())
            var tops = new List<PluDetail>
            {
                new PluDetail { pluno = "1001", pluname = "Pils", sales = 320 },
                new PluDetail { pluno = "1002", pluname = "Cola", sales = 120 },
                new PluDetail { pluno = "1001", pluname = "Pils (2)", sales = 40 },
                new PluDetail { pluno = null, pluname = "no number", sales = 10 },
                new PluDetail { pluno = null, pluname = "no number either", sales = 5 },
            };

            // `Distinct` keeps the first entry of each equal group, in input order. Five entries
            // become three: the first "1001", then "1002", then the first entry with a null
            // number.
            var kept = tops.Distinct(new PluDetailComparer()).ToList();

            // The expected list shows the comparer treating two null product numbers as equal, so
            // the second null entry is dropped.
            Assert.Equal(new[] { "Pils", "Cola", "no number" }, kept.Select(p => p.pluname));
        }

        [Fact]
        public void AProductRowShowsTheRankChangeOfTheProductItNowHolds()
        {
            // a sync maps the new ranking onto the rows: each row takes its new product's change against last week
            var row = new CompanyProductsViewModel(new ManagerAPP.Model.TopFlopPluSaleRecord(1, DateTime.Today, "1001", "Pils", 320, 80), 1000,
                CompanyProductsViewModel.PositionChange.Up);
            // Comparing image name and visibility as one tuple checks both values in a single
            // assertion.
            Assert.Equal(("icon_pos_up.png", 1.0), (row.ChangeImage, row.ChangeImageVisible));
            // `Update` reuses the same row for a different product, so the image must come from
            // the change passed here and not from the row's earlier state.
            row.Update(new ManagerAPP.Model.TopFlopPluSaleRecord(1, DateTime.Today, "1002", "Cola", 330, 90), 1000, CompanyProductsViewModel.PositionChange.Down);
            Assert.Equal("icon_pos_down.png", row.ChangeImage);
        }
    }
}
