namespace ManagerAPP.Droid
{
	public partial class Resource
	{
		public partial class Raw
		{
			// aapt id of Resources/raw/TorletroMenuData
			public const int TorletroMenuData = 2131558400;
		}
	}
}
