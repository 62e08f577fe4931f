/*
 * Nests an operator-sales payload in OperatorSalesDTO: data holds operatorsales, which lists
 * SiteDetail totals per site, each with OperatorDetail rows for sales, invoice count and hour.
 * These inner classes are nested, so their Data does not clash with the Data class beside
 * GlobalSalesDTO.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ManagerAPP.Model.ObvivoDTO.Sales
{
    public class OperatorSalesDTO : BaseDTO
    {
        public Data data { get; set; }

        public class OperatorDetail
        {
            /// <summary>
            /// The JSON key operator, a C# keyword, is read into and written from id.
            /// </summary>
            [JsonProperty("operator")]
            public string id { get; set; }
            public double sales { get; set; }
            public int invoicecount { get; set; }
            public string hour { get; set; }
        }

        public class SiteDetail
        {
            public string sitetoken { get; set; }
            public double sales { get; set; }
            public int operatorcount { get; set; }
            public int invoicecount { get; set; }
            public List<OperatorDetail> operators { get; set; }
        }

        public class OperatorSales
        {
            public List<SiteDetail> sites { get; set; }
        }

        public class Data
        {
            public OperatorSales operatorsales { get; set; }
        }
    }
}
