#pragma warning disable 1591

namespace SymeZa.AirfoilSpeakers {
    partial class MainWindow : System.Windows.Markup.IComponentConnector {
        internal MainWindow airfoilSpeakersWindow;
        internal System.Windows.Controls.Button btnClose;
        
        private bool _contentLoaded;
        internal SourceList audioSourceList;
        
        internal System.Windows.Controls.Grid audioSourceMetadata;
        
        internal System.Windows.Controls.Image imgAlbumArt;
        
        internal System.Windows.Controls.Label lblSender;
        
        internal System.Windows.Controls.Image imgSource;
        
        internal System.Windows.Controls.Label lblSource;
        
        internal ScrollingLabel lblTrackInfo;

        internal System.Windows.Controls.Button btnStop;
        
        internal SymeZa.Meter.WPFMeter audioMeterDisplay;
        
        internal System.Windows.Controls.Slider volumeSlider;
        
        internal System.Windows.Controls.Button btnMinVolume;
        
        internal System.Windows.Controls.Button btnMaxVolume;
        
        internal System.Windows.Controls.Grid remoteControls;
        
        internal System.Windows.Controls.Button btnPreviousTrack;

        internal FancySpinner prevSpinner;

        internal System.Windows.Controls.Button btnPlayPause;

        internal FancySpinner playSpinner;

        internal System.Windows.Controls.Button btnNextTrack;

        internal FancySpinner nextSpinner;

        internal System.Windows.Controls.Canvas trialInfo;
        
        internal System.Windows.Controls.Label lblNoiseWarning;

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/AirfoilSpeakers;component/windows/mainwindow.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\windows\MainWindow.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.airfoilSpeakersWindow = ((MainWindow)(target));
            
            #line 11 "..\..\..\windows\MainWindow.xaml"
            this.airfoilSpeakersWindow.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.Window_MouseLeftButtonDown);
            
            #line default
            #line hidden
            
            #line 11 "..\..\..\windows\MainWindow.xaml"
            this.airfoilSpeakersWindow.Loaded += new System.Windows.RoutedEventHandler(this.Window_Loaded);
            
            #line default
            #line hidden
            
            #line 11 "..\..\..\windows\MainWindow.xaml"
            this.airfoilSpeakersWindow.Activated += new System.EventHandler(this.Window_Activated);
            
            #line default
            #line hidden
            
            #line 11 "..\..\..\windows\MainWindow.xaml"
            this.airfoilSpeakersWindow.Deactivated += new System.EventHandler(this.Window_Deactivated);
            
            #line default
            #line hidden
            
            #line 11 "..\..\..\windows\MainWindow.xaml"
            this.airfoilSpeakersWindow.Closing += new System.ComponentModel.CancelEventHandler(this.Window_Closing);
            
            #line default
            #line hidden
            
            #line 11 "..\..\..\windows\MainWindow.xaml"
            this.airfoilSpeakersWindow.StateChanged += new System.EventHandler(this.Window_StateChanged);
            
            #line default
            #line hidden
            return;
            case 2:
            this.btnClose = ((System.Windows.Controls.Button)(target));
            
            #line 73 "..\..\..\windows\MainWindow.xaml"
            this.btnClose.Click += new System.Windows.RoutedEventHandler(this.btnClose_Click);
            
            #line default
            #line hidden
            return;
            case 3:
            this.audioSourceList = ((SourceList)(target));
            return;
            case 4:
            this.audioSourceMetadata = ((System.Windows.Controls.Grid)(target));
            return;
            case 5:
            this.imgAlbumArt = ((System.Windows.Controls.Image)(target));
            return;
            case 6:
            this.lblSender = ((System.Windows.Controls.Label)(target));
            return;
            case 7:
            this.imgSource = ((System.Windows.Controls.Image)(target));
            return;
            case 8:
            this.lblSource = ((System.Windows.Controls.Label)(target));
            return;
            case 9:
            this.lblTrackInfo = ((ScrollingLabel)(target));
            return;
            case 10:
            this.btnStop = ((System.Windows.Controls.Button)(target));
            
            #line 213 "..\..\..\windows\MainWindow.xaml"
            this.btnStop.Click += new System.Windows.RoutedEventHandler(this.btnStop_Click);
            
            #line default
            #line hidden
            return;
            case 11:
            this.audioMeterDisplay = ((SymeZa.Meter.WPFMeter)(target));
            
            #line 228 "..\..\..\windows\MainWindow.xaml"
            this.audioMeterDisplay.MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.audioMeterDisplay_MouseDown);
            
            #line default
            #line hidden
            return;
            case 12:
            this.volumeSlider = ((System.Windows.Controls.Slider)(target));
            
            #line 239 "..\..\..\windows\MainWindow.xaml"
            this.volumeSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.volumeSlider_ValueChanged);
            
            #line default
            #line hidden
            return;
            case 13:
            this.btnMinVolume = ((System.Windows.Controls.Button)(target));
            
            #line 240 "..\..\..\windows\MainWindow.xaml"
            this.btnMinVolume.Click += new System.Windows.RoutedEventHandler(this.btnMinVolume_Click);
            
            #line default
            #line hidden
            return;
            case 14:
            this.btnMaxVolume = ((System.Windows.Controls.Button)(target));
            
            #line 241 "..\..\..\windows\MainWindow.xaml"
            this.btnMaxVolume.Click += new System.Windows.RoutedEventHandler(this.btnMaxVolume_Click);
            
            #line default
            #line hidden
            return;
            case 15:
            this.remoteControls = ((System.Windows.Controls.Grid)(target));
            return;
            case 16:
            this.btnPreviousTrack = ((System.Windows.Controls.Button)(target));
            
            #line 249 "..\..\..\windows\MainWindow.xaml"
            this.btnPreviousTrack.Click += new System.Windows.RoutedEventHandler(this.btnPreviousTrack_Click);
            
            #line default
            #line hidden
            return;
            case 17:
            this.prevSpinner = ((FancySpinner)(target));
            return;
            case 18:
            this.btnPlayPause = ((System.Windows.Controls.Button)(target));
            
            #line 266 "..\..\..\windows\MainWindow.xaml"
            this.btnPlayPause.Click += new System.Windows.RoutedEventHandler(this.btnPlayPause_Click);
            
            #line default
            #line hidden
            return;
            case 19:
            this.playSpinner = ((FancySpinner)(target));
            return;
            case 20:
            this.btnNextTrack = ((System.Windows.Controls.Button)(target));
            
            #line 284 "..\..\..\windows\MainWindow.xaml"
            this.btnNextTrack.Click += new System.Windows.RoutedEventHandler(this.btnNextTrack_Click);
            
            #line default
            #line hidden
            return;
            case 21:
            this.nextSpinner = ((FancySpinner)(target));
            return;
            case 22:
            this.trialInfo = ((System.Windows.Controls.Canvas)(target));
            return;
            case 23:
            this.lblNoiseWarning = ((System.Windows.Controls.Label)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
