using Foundation;

namespace iFirmwareManager
{
	[Register("ChooseActionPage")]
	partial class ChooseActionPage
	{
		[Outlet]
		AppKit.NSButton BackButton { get; set; }

		[Outlet]
		AppKit.NSTextField LabelVersion { get; set; }

		[Outlet]
		AppKit.NSButton NextButton { get; set; }

		[Action("BackButtonClick:")]
		partial void BackButtonClick(Foundation.NSObject sender);

		[Action("NextButtonClick:")]
		partial void NextButtonClick(Foundation.NSObject sender);

		void ReleaseDesignerOutlets()
		{
			if(LabelVersion != null) {
				LabelVersion.Dispose();
				LabelVersion = null;
			}

			if(BackButton != null) {
				BackButton.Dispose();
				BackButton = null;
			}

			if(NextButton != null) {
				NextButton.Dispose();
				NextButton = null;
			}
		}
	}
}
