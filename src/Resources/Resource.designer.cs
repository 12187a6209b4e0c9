namespace Remote_Utility
{
	public partial class Resource
	{
		public partial class Id
		{
			public const int mainLayout = 2131165184;
			public const int Content = 2131165185;
			public const int imageView1 = 2131165186;
			public const int btnQR = 2131165187;
			public const int Image_Layout = 2131165188;
			public const int Image_Container_Layout = 2131165189;
			public const int image = 2131165190;
			public const int Image_Button_1 = 2131165191;
			public const int Image_Button_2 = 2131165192;
			public const int Image_Button_3 = 2131165193;
			public const int Image_Button_4 = 2131165194;
		}

		public partial class Layout
		{
			public const int Main = 2130903040;
		}
	}
}
