using Foundation;

namespace iFirmwareManager
{
	[Register("CheckManagerUpdatePage")]
	partial class CheckManagerUpdatePage
	{
		[Outlet]
		AppKit.NSButton BackButton { get; set; }

		[Outlet]
		AppKit.NSButton CheckBox1 { get; set; }

		[Outlet]
		AppKit.NSTextField Label1 { get; set; }

		[Outlet]
		AppKit.NSTextField Label2 { get; set; }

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
			if(CheckBox1 != null) {
				CheckBox1.Dispose();
				CheckBox1 = null;
			}

			if(Label1 != null) {
				Label1.Dispose();
				Label1 = null;
			}

			if(Label2 != null) {
				Label2.Dispose();
				Label2 = null;
			}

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
