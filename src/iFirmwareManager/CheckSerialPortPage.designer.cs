using Foundation;

namespace iFirmwareManager
{
	[Register("CheckSerialPortPage")]
	partial class CheckSerialPortPage
	{
		[Outlet]
		AppKit.NSButton BackButton { get; set; }

		[Outlet]
		AppKit.NSTextField LabelHeader { get; set; }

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
			if(LabelHeader != null) {
				LabelHeader.Dispose();
				LabelHeader = null;
			}

			if(BackButton != null) {
				BackButton.Dispose();
				BackButton = null;
			}

			if(LabelVersion != null) {
				LabelVersion.Dispose();
				LabelVersion = null;
			}

			if(NextButton != null) {
				NextButton.Dispose();
				NextButton = null;
			}
		}
	}
}
