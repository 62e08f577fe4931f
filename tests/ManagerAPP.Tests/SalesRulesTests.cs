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

            var kept = tops.Distinct(new PluDetailComparer()).ToList();

            Assert.Equal(new[] { "Pils", "Cola", "no number" }, kept.Select(p => p.pluname));
        }
    }
}
