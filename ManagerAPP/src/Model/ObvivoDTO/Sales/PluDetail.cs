/*
 * Holds one product's sales line, plus a comparer that treats two PluDetail objects as equal when
 * their pluno values match, ignoring name, sales, quantity and hour.
 */
using System.Collections.Generic;

namespace ManagerAPP.Model.ObvivoDTO.Sales
{
    public class PluDetail
    {
        public string pluno { get;  set; }
        public string pluname { get;  set; }
        public double sales { get;  set; }
        public double quantity { get;  set; }
        public int hour { get; set; }
    }
    
    public class PluDetailComparer : IEqualityComparer<PluDetail>
    {
        public bool Equals(PluDetail x, PluDetail y)
        {
            return x?.pluno == y?.pluno;
        }

        public int GetHashCode(PluDetail plu)
        {
            // Null objects and null pluno values all hash to 0, which agrees with Equals treating
            // two null numbers as equal.
            if (plu == null) return 0;
            if (plu.pluno == null) return 0;
            return plu.pluno.GetHashCode();
        }
    }
}
