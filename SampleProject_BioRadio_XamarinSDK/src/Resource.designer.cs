#pragma warning disable 1591

namespace SampleProject_BioRadio_XamarinSDK {
	
	
	/// <summary>Auto-generated class created from the .NET target framework</summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public partial class Resource {
		static Resource() {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		public static void UpdateIdValues() {
			global::CommonDeviceAPI.Android.Resource.String.library_name = global::SampleProject_BioRadio_XamarinSDK.Resource.String.library_name;
		}
		
		/// <summary>Auto-generated class created from the .NET target framework</summary>
		public partial class Attribute {
			static Attribute() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Attribute() {
			}
		}
		
		/// <summary>Auto-generated class created from the .NET target framework</summary>
		public partial class Drawable {
			// aapt resource value: 0x7f020000
			public const int button_style = 2130837504;
			
			// aapt resource value: 0x7f020001
			public const int select_list = 2130837505;
			
			static Drawable() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Drawable() {
			}
		}
		
		/// <summary>Auto-generated class created from the .NET target framework</summary>
		public partial class Id {
			// aapt resource value: 0x7f060006
			public const int connectButton = 2131034118;
			
			// aapt resource value: 0x7f060005
			public const int linearLayout2 = 2131034117;
			
			// aapt resource value: 0x7f060003
			public const int lstDevices = 2131034115;
			
			// aapt resource value: 0x7f060000
			public const int menuRowTextView = 2131034112;
			
			// aapt resource value: 0x7f060001
			public const int pairedSensorIdText = 2131034113;
			
			// aapt resource value: 0x7f060004
			public const int pb = 2131034116;
			
			// aapt resource value: 0x7f060009
			public const int scrollViewResults = 2131034121;
			
			// aapt resource value: 0x7f06000a
			public const int scrollViewText = 2131034122;
			
			// aapt resource value: 0x7f060008
			public const int scrollViewTitle = 2131034120;
			
			// aapt resource value: 0x7f060007
			public const int startDataButton = 2131034119;
			
			// aapt resource value: 0x7f060002
			public const int startScan = 2131034114;
			
			static Id() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Id() {
			}
		}
		
		/// <summary>Auto-generated class created from the .NET target framework</summary>
		public partial class Layout {
			// aapt resource value: 0x7f030000
			public const int ListViewRow = 2130903040;
			
			// aapt resource value: 0x7f030001
			public const int Main = 2130903041;
			
			static Layout() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Layout() {
			}
		}
		
		/// <summary>Auto-generated class created from the .NET target framework</summary>
		public partial class String {
			// aapt resource value: 0x7f040001
			public const int app_name = 2130968577;
			
			// aapt resource value: 0x7f040000
			public const int library_name = 2130968576;
			
			static String() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private String() {
			}
		}
	}
}
#pragma warning restore 1591
