/*
 * Treats two PluDetail values as equal when their pluno values match, and two nulls as equal, so
 * hash-based collections merge details of the same PLU.
 */
using System;
using System.Collections.Generic;
using ManagerAPP.Model.ObvivoDTO.Sales;

namespace ManagerAPP
{
	class PluDetailEqualityComparer : IEqualityComparer<PluDetail>
	{

		public bool Equals(PluDetail x, PluDetail y)
		{
			//Check whether the compared objects are null.
			if(Object.ReferenceEquals(x, null) && Object.ReferenceEquals(y, null))
				return true;
			if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
				return false;
			return x.pluno == y.pluno;
		}
		public int GetHashCode(PluDetail p)
		{
			// Hashes only pluno, which keeps equal details in the same bucket as Equals requires.
			return p.pluno.GetHashCode();
		}
 
 	}
}
