using Foundation;

namespace iFirmwareManager
{
	[Register("ShowLicense2Page")]
	partial class ShowLicense2Page
	{
		[Outlet]
		AppKit.NSButton BackButton { get; set; }

		[Outlet]
		AppKit.NSTextField LabelVersion { get; set; }

		[Outlet]
		AppKit.NSButton NextButton { get; set; }

		[Action("NextButtonClick:")]
		partial void NextButtonClick(Foundation.NSObject sender);

		[Action("PrevButtonClick:")]
		partial void PrevButtonClick(Foundation.NSObject sender);

		void ReleaseDesignerOutlets()
		{
			if (LabelVersion != null)
			{
				LabelVersion.Dispose();
				LabelVersion = null;
			}

			if (BackButton != null)
			{
				BackButton.Dispose();
				BackButton = null;
			}

			if (NextButton != null)
			{
				NextButton.Dispose();
				NextButton = null;
			}
		}
	}
}
