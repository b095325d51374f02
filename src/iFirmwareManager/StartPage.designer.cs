using Foundation;

namespace iFirmwareManager
{
	[Register("StartPage")]
	partial class StartPage
	{
		[Outlet]
		AppKit.NSTextField LabelVersion { get; set; }

		[Outlet]
		AppKit.NSButton NextButton { get; set; }

		[Action("NextButtonClick:")]
		partial void NextButtonClick(Foundation.NSObject sender);

		void ReleaseDesignerOutlets()
		{
			if (LabelVersion != null)
			{
				LabelVersion.Dispose();
				LabelVersion = null;
			}

			if (NextButton != null)
			{
				NextButton.Dispose();
				NextButton = null;
			}
		}
	}
}
