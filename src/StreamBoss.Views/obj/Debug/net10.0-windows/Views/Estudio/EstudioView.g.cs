#pragma warning disable 1591

namespace StreamBoss.Views.Estudio {
    
    
    /// <summary>
    /// EstudioView
    /// </summary>
    public partial class EstudioView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.9.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.BadgeStudioState = ((System.Windows.Controls.Border)(target));
            return;
            case 2:
            this.DotStudioState = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 3:
            this.TxtStudioState = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 4:
            this.TxtNowPlaying = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 5:
            this.TopTabEstudio = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            
            #line 71 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.TopTabEstudio.Click += new System.Windows.RoutedEventHandler(this.TopTab_Click);
            
            #line default
            #line hidden
            return;
            case 6:
            this.TopTabExplorador = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            
            #line 74 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.TopTabExplorador.Click += new System.Windows.RoutedEventHandler(this.TopTab_Click);
            
            #line default
            #line hidden
            return;
            case 7:
            this.TopTabRetransmitir = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            
            #line 77 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.TopTabRetransmitir.Click += new System.Windows.RoutedEventHandler(this.TopTab_Click);
            
            #line default
            #line hidden
            return;
            case 8:
            this.TopTabProgramacion = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            
            #line 80 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.TopTabProgramacion.Click += new System.Windows.RoutedEventHandler(this.TopTab_Click);
            
            #line default
            #line hidden
            return;
            case 9:
            this.TopTabGrabaciones = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            
            #line 83 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.TopTabGrabaciones.Click += new System.Windows.RoutedEventHandler(this.TopTab_Click);
            
            #line default
            #line hidden
            return;
            case 10:
            this.TopTabBrowser = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            
            #line 86 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.TopTabBrowser.Click += new System.Windows.RoutedEventHandler(this.TopTab_Click);
            
            #line default
            #line hidden
            return;
            case 11:
            this.TxtStatusListeners = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 12:
            this.TxtClock = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 13:
            this.PanelEstudioMain = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 14:
            
            #line 130 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.Border)(target)).DragEnter += new System.Windows.DragEventHandler(this.Deck_DragEnter);
            
            #line default
            #line hidden
            
            #line 130 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.Border)(target)).Drop += new System.Windows.DragEventHandler(this.DeckA_Drop);
            
            #line default
            #line hidden
            return;
            case 15:
            this.TxtDeckATitle = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 16:
            this.BadgeDeckA = ((System.Windows.Controls.Border)(target));
            return;
            case 17:
            this.TxtDeckAReady = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 18:
            this.SliderDeckAPos = ((System.Windows.Controls.Slider)(target));
            
            #line 153 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.SliderDeckAPos.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SliderDeckAPos_ValueChanged);
            
            #line default
            #line hidden
            
            #line 155 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.SliderDeckAPos.AddHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent, new System.Windows.Controls.Primitives.DragStartedEventHandler(this.SliderDeckAPos_DragStarted));
            
            #line default
            #line hidden
            
            #line 156 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.SliderDeckAPos.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent, new System.Windows.Controls.Primitives.DragCompletedEventHandler(this.SliderDeckAPos_DragCompleted));
            
            #line default
            #line hidden
            return;
            case 19:
            this.TxtDeckAPos = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 20:
            this.TxtDeckARemain = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 21:
            this.MeterDeckA = ((System.Windows.Controls.ProgressBar)(target));
            return;
            case 22:
            this.BtnDeckAStop = ((System.Windows.Controls.Button)(target));
            
            #line 175 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnDeckAStop.Click += new System.Windows.RoutedEventHandler(this.BtnDeckAStop_Click);
            
            #line default
            #line hidden
            return;
            case 23:
            this.BtnDeckARew = ((System.Windows.Controls.Button)(target));
            
            #line 177 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnDeckARew.Click += new System.Windows.RoutedEventHandler(this.BtnDeckARew_Click);
            
            #line default
            #line hidden
            return;
            case 24:
            this.BtnDeckAPlay = ((System.Windows.Controls.Button)(target));
            
            #line 179 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnDeckAPlay.Click += new System.Windows.RoutedEventHandler(this.BtnDeckAPlay_Click);
            
            #line default
            #line hidden
            return;
            case 25:
            this.BtnDeckAFwd = ((System.Windows.Controls.Button)(target));
            
            #line 181 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnDeckAFwd.Click += new System.Windows.RoutedEventHandler(this.BtnDeckAFwd_Click);
            
            #line default
            #line hidden
            return;
            case 26:
            this.BtnDeckANext = ((System.Windows.Controls.Button)(target));
            
            #line 183 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnDeckANext.Click += new System.Windows.RoutedEventHandler(this.BtnDeckANext_Click);
            
            #line default
            #line hidden
            return;
            case 27:
            this.SliderDeckAVol = ((System.Windows.Controls.Slider)(target));
            
            #line 188 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.SliderDeckAVol.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SliderDeckAVol_ValueChanged);
            
            #line default
            #line hidden
            return;
            case 28:
            this.BtnDeckALoad = ((System.Windows.Controls.Button)(target));
            
            #line 193 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnDeckALoad.Click += new System.Windows.RoutedEventHandler(this.BtnDeckALoad_Click);
            
            #line default
            #line hidden
            return;
            case 29:
            
            #line 208 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.Border)(target)).DragEnter += new System.Windows.DragEventHandler(this.Deck_DragEnter);
            
            #line default
            #line hidden
            
            #line 208 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.Border)(target)).Drop += new System.Windows.DragEventHandler(this.DeckB_Drop);
            
            #line default
            #line hidden
            return;
            case 30:
            this.TxtDeckBTitle = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 31:
            this.BadgeDeckB = ((System.Windows.Controls.Border)(target));
            return;
            case 32:
            this.TxtDeckBReady = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 33:
            this.SliderDeckBPos = ((System.Windows.Controls.Slider)(target));
            
            #line 231 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.SliderDeckBPos.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SliderDeckBPos_ValueChanged);
            
            #line default
            #line hidden
            
            #line 233 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.SliderDeckBPos.AddHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent, new System.Windows.Controls.Primitives.DragStartedEventHandler(this.SliderDeckBPos_DragStarted));
            
            #line default
            #line hidden
            
            #line 234 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.SliderDeckBPos.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent, new System.Windows.Controls.Primitives.DragCompletedEventHandler(this.SliderDeckBPos_DragCompleted));
            
            #line default
            #line hidden
            return;
            case 34:
            this.TxtDeckBPos = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 35:
            this.TxtDeckBRemain = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 36:
            this.MeterDeckB = ((System.Windows.Controls.ProgressBar)(target));
            return;
            case 37:
            this.BtnDeckBStop = ((System.Windows.Controls.Button)(target));
            
            #line 253 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnDeckBStop.Click += new System.Windows.RoutedEventHandler(this.BtnDeckBStop_Click);
            
            #line default
            #line hidden
            return;
            case 38:
            this.BtnDeckBRew = ((System.Windows.Controls.Button)(target));
            
            #line 255 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnDeckBRew.Click += new System.Windows.RoutedEventHandler(this.BtnDeckBRew_Click);
            
            #line default
            #line hidden
            return;
            case 39:
            this.BtnDeckBPlay = ((System.Windows.Controls.Button)(target));
            
            #line 257 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnDeckBPlay.Click += new System.Windows.RoutedEventHandler(this.BtnDeckBPlay_Click);
            
            #line default
            #line hidden
            return;
            case 40:
            this.BtnDeckBFwd = ((System.Windows.Controls.Button)(target));
            
            #line 259 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnDeckBFwd.Click += new System.Windows.RoutedEventHandler(this.BtnDeckBFwd_Click);
            
            #line default
            #line hidden
            return;
            case 41:
            this.BtnDeckBNext = ((System.Windows.Controls.Button)(target));
            
            #line 261 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnDeckBNext.Click += new System.Windows.RoutedEventHandler(this.BtnDeckBNext_Click);
            
            #line default
            #line hidden
            return;
            case 42:
            this.SliderDeckBVol = ((System.Windows.Controls.Slider)(target));
            
            #line 266 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.SliderDeckBVol.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SliderDeckBVol_ValueChanged);
            
            #line default
            #line hidden
            return;
            case 43:
            this.BtnDeckBLoad = ((System.Windows.Controls.Button)(target));
            
            #line 271 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnDeckBLoad.Click += new System.Windows.RoutedEventHandler(this.BtnDeckBLoad_Click);
            
            #line default
            #line hidden
            return;
            case 44:
            this.BtnMicRecord = ((System.Windows.Controls.Button)(target));
            
            #line 286 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnMicRecord.Click += new System.Windows.RoutedEventHandler(this.BtnMicRecord_Click);
            
            #line default
            #line hidden
            return;
            case 45:
            this.DotMicRecord = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 46:
            this.TxtMicRecordLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 47:
            this.BtnMicActivate = ((System.Windows.Controls.Button)(target));
            
            #line 291 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnMicActivate.Click += new System.Windows.RoutedEventHandler(this.BtnMicActivate_Click);
            
            #line default
            #line hidden
            return;
            case 48:
            this.MeterMic = ((System.Windows.Controls.ProgressBar)(target));
            return;
            case 49:
            this.CboMicDevice = ((System.Windows.Controls.ComboBox)(target));
            
            #line 294 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.CboMicDevice.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.CboMicDevice_SelectionChanged);
            
            #line default
            #line hidden
            return;
            case 50:
            this.BtnMicRefresh = ((System.Windows.Controls.Button)(target));
            
            #line 296 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnMicRefresh.Click += new System.Windows.RoutedEventHandler(this.BtnMicRefresh_Click);
            
            #line default
            #line hidden
            return;
            case 51:
            this.TxtMicGainVal = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 52:
            this.SliderMicGain = ((System.Windows.Controls.Slider)(target));
            
            #line 302 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.SliderMicGain.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SliderMicGain_ValueChanged);
            
            #line default
            #line hidden
            return;
            case 53:
            this.TxtMonitorGainVal = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 54:
            this.SliderMonitorGain = ((System.Windows.Controls.Slider)(target));
            
            #line 308 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.SliderMonitorGain.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SliderMonitorGain_ValueChanged);
            
            #line default
            #line hidden
            return;
            case 55:
            this.IconAutoDjStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 56:
            this.TxtAutoDjStatusTitle = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 57:
            this.TxtAutoDjStatusSub = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 58:
            this.CboTransicion = ((System.Windows.Controls.ComboBox)(target));
            
            #line 325 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.CboTransicion.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.CboTransicion_SelectionChanged);
            
            #line default
            #line hidden
            return;
            case 59:
            this.ChkAutoDjAuto = ((System.Windows.Controls.CheckBox)(target));
            
            #line 333 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.ChkAutoDjAuto.Checked += new System.Windows.RoutedEventHandler(this.ChkAutoDjAuto_Changed);
            
            #line default
            #line hidden
            
            #line 333 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.ChkAutoDjAuto.Unchecked += new System.Windows.RoutedEventHandler(this.ChkAutoDjAuto_Changed);
            
            #line default
            #line hidden
            return;
            case 60:
            this.BtnAutoDjStart = ((System.Windows.Controls.Button)(target));
            
            #line 337 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnAutoDjStart.Click += new System.Windows.RoutedEventHandler(this.BtnAutoDjStart_Click);
            
            #line default
            #line hidden
            return;
            case 61:
            this.BtnAutoDjSkip = ((System.Windows.Controls.Button)(target));
            
            #line 339 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnAutoDjSkip.Click += new System.Windows.RoutedEventHandler(this.BtnAutoDjSkip_Click);
            
            #line default
            #line hidden
            return;
            case 62:
            this.BtnAutoDjClear = ((System.Windows.Controls.Button)(target));
            
            #line 341 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnAutoDjClear.Click += new System.Windows.RoutedEventHandler(this.BtnAutoDjClear_Click);
            
            #line default
            #line hidden
            return;
            case 63:
            
            #line 344 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.TextBlock)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.ExpGenreRotation_Toggle);
            
            #line default
            #line hidden
            return;
            case 64:
            this.TxtGenreRulesSummary = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 65:
            
            #line 351 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.TextBlock)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.ExpGenreRotation_Toggle);
            
            #line default
            #line hidden
            return;
            case 66:
            this.PanelGenreRotationBody = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 67:
            this.TxtGenreRuleGenre = ((System.Windows.Controls.TextBox)(target));
            return;
            case 68:
            this.TxtGenreRuleCount = ((System.Windows.Controls.TextBox)(target));
            return;
            case 69:
            this.CboGenreRuleOrder = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 70:
            this.BtnGenreRuleAdd = ((System.Windows.Controls.Button)(target));
            
            #line 367 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnGenreRuleAdd.Click += new System.Windows.RoutedEventHandler(this.BtnGenreRuleAdd_Click);
            
            #line default
            #line hidden
            return;
            case 71:
            this.PanelGenreChips = ((System.Windows.Controls.WrapPanel)(target));
            return;
            case 72:
            this.TxtGenreChipsEmpty = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 73:
            this.PanelGenreRules = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 74:
            this.TxtGenreRulesEmpty = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 75:
            this.TxtGenreRepeat = ((System.Windows.Controls.TextBox)(target));
            return;
            case 76:
            this.ChkGenreMaintainAuto = ((System.Windows.Controls.CheckBox)(target));
            
            #line 385 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.ChkGenreMaintainAuto.Checked += new System.Windows.RoutedEventHandler(this.ChkGenreMaintainAuto_Changed);
            
            #line default
            #line hidden
            
            #line 386 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.ChkGenreMaintainAuto.Unchecked += new System.Windows.RoutedEventHandler(this.ChkGenreMaintainAuto_Changed);
            
            #line default
            #line hidden
            return;
            case 77:
            this.TxtGenreRefillThreshold = ((System.Windows.Controls.TextBox)(target));
            return;
            case 78:
            this.BtnGenreAddToList = ((System.Windows.Controls.Button)(target));
            
            #line 392 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnGenreAddToList.Click += new System.Windows.RoutedEventHandler(this.BtnGenreAddToList_Click);
            
            #line default
            #line hidden
            return;
            case 79:
            this.BtnGenreReplacePending = ((System.Windows.Controls.Button)(target));
            
            #line 394 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnGenreReplacePending.Click += new System.Windows.RoutedEventHandler(this.BtnGenreReplacePending_Click);
            
            #line default
            #line hidden
            return;
            case 80:
            
            #line 398 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.TextBlock)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.ExpFolders_Toggle);
            
            #line default
            #line hidden
            return;
            case 81:
            this.TxtFolderRulesSummary = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 82:
            
            #line 405 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.TextBlock)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.ExpFolders_Toggle);
            
            #line default
            #line hidden
            return;
            case 83:
            this.PanelFoldersBody = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 84:
            this.TxtFolderRuleCount = ((System.Windows.Controls.TextBox)(target));
            return;
            case 85:
            this.CboFolderRuleOrder = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 86:
            this.BtnFolderRuleAdd = ((System.Windows.Controls.Button)(target));
            
            #line 434 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnFolderRuleAdd.Click += new System.Windows.RoutedEventHandler(this.BtnFolderRuleAdd_Click);
            
            #line default
            #line hidden
            return;
            case 87:
            this.PanelFolderRules = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 88:
            this.TxtFolderRulesEmpty = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 89:
            this.ChkFolderMaintainAuto = ((System.Windows.Controls.CheckBox)(target));
            
            #line 441 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.ChkFolderMaintainAuto.Checked += new System.Windows.RoutedEventHandler(this.ChkFolderMaintainAuto_Changed);
            
            #line default
            #line hidden
            
            #line 442 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.ChkFolderMaintainAuto.Unchecked += new System.Windows.RoutedEventHandler(this.ChkFolderMaintainAuto_Changed);
            
            #line default
            #line hidden
            return;
            case 90:
            this.TxtFolderRefillThreshold = ((System.Windows.Controls.TextBox)(target));
            return;
            case 91:
            this.BtnFolderAddToList = ((System.Windows.Controls.Button)(target));
            
            #line 448 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnFolderAddToList.Click += new System.Windows.RoutedEventHandler(this.BtnFolderAddToList_Click);
            
            #line default
            #line hidden
            return;
            case 92:
            this.BtnFolderReplacePending = ((System.Windows.Controls.Button)(target));
            
            #line 450 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnFolderReplacePending.Click += new System.Windows.RoutedEventHandler(this.BtnFolderReplacePending_Click);
            
            #line default
            #line hidden
            return;
            case 93:
            this.PanelAutoDjQueue = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 94:
            this.TxtAutoDjQueueEmpty = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 95:
            
            #line 468 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.TextBlock)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.TxtCartucheraLimpiar_Click);
            
            #line default
            #line hidden
            return;
            case 96:
            this.PadGridMini = ((System.Windows.Controls.Primitives.UniformGrid)(target));
            return;
            case 97:
            
            #line 474 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.TextBlock)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.TxtBibliotecaVerCompleta_Click);
            
            #line default
            #line hidden
            return;
            case 98:
            this.TxtLibrarySearch = ((System.Windows.Controls.TextBox)(target));
            
            #line 476 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.TxtLibrarySearch.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.TxtLibrarySearch_TextChanged);
            
            #line default
            #line hidden
            return;
            case 99:
            this.CboLibraryGenre = ((System.Windows.Controls.ComboBox)(target));
            
            #line 480 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.CboLibraryGenre.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.CboLibraryGenre_SelectionChanged);
            
            #line default
            #line hidden
            return;
            case 100:
            this.TxtLibraryCount = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 101:
            this.PanelLibraryResults = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 102:
            this.TxtLibraryEmpty = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 103:
            
            #line 500 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.TextBlock)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.TxtEncoderConfigurar_Click);
            
            #line default
            #line hidden
            return;
            case 104:
            this.TxtEncoderState = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 105:
            this.TxtEncoderDestinos = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 106:
            this.TxtEncoderHost = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 107:
            this.TxtEncoderCounter = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 108:
            this.BtnEncoderConnect = ((System.Windows.Controls.Button)(target));
            
            #line 511 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnEncoderConnect.Click += new System.Windows.RoutedEventHandler(this.BtnEncoderConnect_Click);
            
            #line default
            #line hidden
            return;
            case 109:
            this.TxtListenersSub = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 110:
            this.PanelListenersLive = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 111:
            this.TxtListenersEmpty = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 112:
            this.PanelEncoderActivity = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 113:
            this.TxtEncoderActivityEmpty = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 114:
            this.PanelExploradorMain = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 115:
            this.TxtBrowserPathCompact = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 116:
            this.PanelQuickAccess = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 117:
            this.ImgBrowserPathIcon = ((System.Windows.Controls.Image)(target));
            return;
            case 118:
            this.TxtBrowserPath = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 119:
            this.BtnImportFolder = ((System.Windows.Controls.Button)(target));
            
            #line 598 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnImportFolder.Click += new System.Windows.RoutedEventHandler(this.BtnImportFolder_Click);
            
            #line default
            #line hidden
            return;
            case 120:
            this.BtnBrowserUp = ((System.Windows.Controls.Button)(target));
            
            #line 600 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnBrowserUp.Click += new System.Windows.RoutedEventHandler(this.BtnBrowserUp_Click);
            
            #line default
            #line hidden
            return;
            case 121:
            this.PanelBrowserItems = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 122:
            this.PanelRetransmitirMain = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 123:
            this.BadgeRelayState = ((System.Windows.Controls.Border)(target));
            return;
            case 124:
            this.DotRelayState = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 125:
            this.TxtRelayState = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 126:
            this.TxtRelayName = ((System.Windows.Controls.TextBox)(target));
            return;
            case 127:
            this.TxtRelayUrl = ((System.Windows.Controls.TextBox)(target));
            return;
            case 128:
            this.TxtRelayVolVal = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 129:
            this.SliderRelayVolume = ((System.Windows.Controls.Slider)(target));
            
            #line 672 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.SliderRelayVolume.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SliderRelayVolume_ValueChanged);
            
            #line default
            #line hidden
            return;
            case 130:
            this.ChkRelayReconnect = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 131:
            this.BtnRelayStart = ((System.Windows.Controls.Button)(target));
            
            #line 680 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnRelayStart.Click += new System.Windows.RoutedEventHandler(this.BtnRelayStart_Click);
            
            #line default
            #line hidden
            return;
            case 132:
            this.BtnRelayStop = ((System.Windows.Controls.Button)(target));
            
            #line 682 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnRelayStop.Click += new System.Windows.RoutedEventHandler(this.BtnRelayStop_Click);
            
            #line default
            #line hidden
            return;
            case 133:
            this.ChkRelaySchedule = ((System.Windows.Controls.CheckBox)(target));
            
            #line 687 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.ChkRelaySchedule.Checked += new System.Windows.RoutedEventHandler(this.ChkRelaySchedule_Changed);
            
            #line default
            #line hidden
            
            #line 687 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.ChkRelaySchedule.Unchecked += new System.Windows.RoutedEventHandler(this.ChkRelaySchedule_Changed);
            
            #line default
            #line hidden
            return;
            case 134:
            this.TxtRelayStartTime = ((System.Windows.Controls.TextBox)(target));
            return;
            case 135:
            this.TxtRelayEndTime = ((System.Windows.Controls.TextBox)(target));
            return;
            case 136:
            this.PanelRelayDays = ((System.Windows.Controls.Primitives.UniformGrid)(target));
            return;
            case 137:
            this.TxtRelayScheduleState = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 138:
            this.BtnRelayAddSchedule = ((System.Windows.Controls.Button)(target));
            
            #line 706 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnRelayAddSchedule.Click += new System.Windows.RoutedEventHandler(this.BtnRelayAddSchedule_Click);
            
            #line default
            #line hidden
            return;
            case 139:
            this.TxtRelayStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 140:
            this.PanelGrabacionesMain = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 141:
            this.BadgeRecordingState = ((System.Windows.Controls.Border)(target));
            return;
            case 142:
            this.DotRecordingState = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 143:
            this.TxtRecordingBadge = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 144:
            this.ChkAutoRecordOnAir = ((System.Windows.Controls.CheckBox)(target));
            
            #line 728 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.ChkAutoRecordOnAir.Checked += new System.Windows.RoutedEventHandler(this.ChkAutoRecordOnAir_Changed);
            
            #line default
            #line hidden
            
            #line 728 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.ChkAutoRecordOnAir.Unchecked += new System.Windows.RoutedEventHandler(this.ChkAutoRecordOnAir_Changed);
            
            #line default
            #line hidden
            return;
            case 145:
            this.TxtAutoRecordStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 146:
            this.BtnStartRecording = ((System.Windows.Controls.Button)(target));
            
            #line 734 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnStartRecording.Click += new System.Windows.RoutedEventHandler(this.BtnStartRecording_Click);
            
            #line default
            #line hidden
            return;
            case 147:
            this.BtnStopRecording = ((System.Windows.Controls.Button)(target));
            
            #line 736 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnStopRecording.Click += new System.Windows.RoutedEventHandler(this.BtnStopRecording_Click);
            
            #line default
            #line hidden
            return;
            case 148:
            this.TxtRecordingTimer = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 149:
            this.TxtRecordingFolder = ((System.Windows.Controls.TextBox)(target));
            return;
            case 150:
            
            #line 753 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnRecordingFolder_Click);
            
            #line default
            #line hidden
            return;
            case 151:
            
            #line 756 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnRecordingOpen_Click);
            
            #line default
            #line hidden
            return;
            case 152:
            this.CboRecordingQuality = ((System.Windows.Controls.ComboBox)(target));
            
            #line 761 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.CboRecordingQuality.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.CboRecordingQuality_Changed);
            
            #line default
            #line hidden
            return;
            case 153:
            this.PanelRecordings = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 154:
            this.TxtRecordingsEmpty = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 155:
            this.PanelBrowserMediaMain = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 156:
            this.BtnMediaBrowserMusica = ((System.Windows.Controls.Button)(target));
            
            #line 796 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnMediaBrowserMusica.Click += new System.Windows.RoutedEventHandler(this.MediaBrowserSource_Click);
            
            #line default
            #line hidden
            return;
            case 157:
            this.BtnMediaBrowserListas = ((System.Windows.Controls.Button)(target));
            
            #line 798 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnMediaBrowserListas.Click += new System.Windows.RoutedEventHandler(this.MediaBrowserSource_Click);
            
            #line default
            #line hidden
            return;
            case 158:
            this.BtnMediaBrowserHistorial = ((System.Windows.Controls.Button)(target));
            
            #line 800 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnMediaBrowserHistorial.Click += new System.Windows.RoutedEventHandler(this.MediaBrowserSource_Click);
            
            #line default
            #line hidden
            return;
            case 159:
            this.BtnMediaBrowserFavoritos = ((System.Windows.Controls.Button)(target));
            
            #line 802 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.BtnMediaBrowserFavoritos.Click += new System.Windows.RoutedEventHandler(this.MediaBrowserSource_Click);
            
            #line default
            #line hidden
            return;
            case 160:
            this.MediaDropZone = ((System.Windows.Controls.Border)(target));
            
            #line 807 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.MediaDropZone.Drop += new System.Windows.DragEventHandler(this.MediaDropZone_Drop);
            
            #line default
            #line hidden
            
            #line 810 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.MediaDropZone.DragEnter += new System.Windows.DragEventHandler(this.MediaDropZone_DragEnter);
            
            #line default
            #line hidden
            
            #line 813 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.MediaDropZone.DragLeave += new System.Windows.DragEventHandler(this.MediaDropZone_DragLeave);
            
            #line default
            #line hidden
            return;
            case 161:
            this.TxtMediaBrowserSearch = ((System.Windows.Controls.TextBox)(target));
            
            #line 815 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.TxtMediaBrowserSearch.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.TxtMediaBrowserSearch_TextChanged);
            
            #line default
            #line hidden
            return;
            case 162:
            this.TxtMediaBrowserCount = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 163:
            
            #line 834 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.TextBlock)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.MediaBrowserSortHeader_Click);
            
            #line default
            #line hidden
            return;
            case 164:
            
            #line 860 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.TextBlock)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.MediaBrowserSortHeader_Click);
            
            #line default
            #line hidden
            return;
            case 165:
            
            #line 880 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.TextBlock)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.MediaBrowserSortHeader_Click);
            
            #line default
            #line hidden
            return;
            case 166:
            
            #line 900 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.TextBlock)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.MediaBrowserSortHeader_Click);
            
            #line default
            #line hidden
            return;
            case 167:
            this.MediaBrowserRows = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 168:
            this.PanelProgramacionMain = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 169:
            this.TxtStatBlocksActive = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 170:
            this.TxtStatBatchesActive = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 171:
            this.TxtStatCurrentProgram = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 172:
            this.TxtStatNextEvent = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 173:
            
            #line 947 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.TextBlock)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.TxtSchedulerActivityClear_Click);
            
            #line default
            #line hidden
            return;
            case 174:
            this.PanelSchedulerActivity = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 175:
            this.TxtSchedulerActivityEmpty = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 176:
            this.TabProgBloques = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            
            #line 965 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.TabProgBloques.Click += new System.Windows.RoutedEventHandler(this.ProgTab_Click);
            
            #line default
            #line hidden
            return;
            case 177:
            this.TabProgTandas = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            
            #line 971 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.TabProgTandas.Click += new System.Windows.RoutedEventHandler(this.ProgTab_Click);
            
            #line default
            #line hidden
            return;
            case 178:
            this.TabProgRotacion = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            
            #line 977 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.TabProgRotacion.Click += new System.Windows.RoutedEventHandler(this.ProgTab_Click);
            
            #line default
            #line hidden
            return;
            case 179:
            this.TabProgSpots = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            
            #line 983 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.TabProgSpots.Click += new System.Windows.RoutedEventHandler(this.ProgTab_Click);
            
            #line default
            #line hidden
            return;
            case 180:
            this.TabProgHora = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            
            #line 989 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.TabProgHora.Click += new System.Windows.RoutedEventHandler(this.ProgTab_Click);
            
            #line default
            #line hidden
            return;
            case 181:
            this.TabProgPisadores = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            
            #line 995 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.TabProgPisadores.Click += new System.Windows.RoutedEventHandler(this.ProgTab_Click);
            
            #line default
            #line hidden
            return;
            case 182:
            this.TabProgClima = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            
            #line 1001 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.TabProgClima.Click += new System.Windows.RoutedEventHandler(this.ProgTab_Click);
            
            #line default
            #line hidden
            return;
            case 183:
            this.PanelTabBloques = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 184:
            
            #line 1019 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnAddMusicBlock_Click);
            
            #line default
            #line hidden
            return;
            case 185:
            this.PanelMusicBlocks = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 186:
            this.TxtMusicBlocksEmpty = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 187:
            this.PanelTabTandas = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 188:
            
            #line 1058 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnAddAdBatch_Click);
            
            #line default
            #line hidden
            return;
            case 189:
            this.PanelAdBatches = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 190:
            this.TxtAdBatchesEmpty = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 191:
            this.PanelTabRotacion = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 192:
            
            #line 1113 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnAddRotationElement_Click);
            
            #line default
            #line hidden
            return;
            case 193:
            this.PanelRotationElements = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 194:
            this.TxtRotationElementsEmpty = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 195:
            this.PanelTabSpots = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 196:
            
            #line 1168 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnAddIndividualSpot_Click);
            
            #line default
            #line hidden
            return;
            case 197:
            this.PanelIndividualSpots = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 198:
            this.TxtIndividualSpotsEmpty = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 199:
            this.PanelTabHora = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 200:
            this.ChkHourActive = ((System.Windows.Controls.CheckBox)(target));
            
            #line 1202 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.ChkHourActive.Checked += new System.Windows.RoutedEventHandler(this.ChkHourActive_Changed);
            
            #line default
            #line hidden
            
            #line 1202 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.ChkHourActive.Unchecked += new System.Windows.RoutedEventHandler(this.ChkHourActive_Changed);
            
            #line default
            #line hidden
            return;
            case 201:
            this.TxtHourFolder = ((System.Windows.Controls.TextBox)(target));
            return;
            case 202:
            
            #line 1210 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnHourFolder_Click);
            
            #line default
            #line hidden
            return;
            case 203:
            this.CboHourEmit = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 204:
            this.CboHourEntry = ((System.Windows.Controls.ComboBox)(target));
            
            #line 1226 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.CboHourEntry.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.CboHourEntry_SelectionChanged);
            
            #line default
            #line hidden
            return;
            case 205:
            this.TxtHourStats = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 206:
            this.TxtHourStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 207:
            
            #line 1248 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnHourTest_Click);
            
            #line default
            #line hidden
            return;
            case 208:
            this.PanelTabPisadores = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 209:
            this.ChkLinerActive = ((System.Windows.Controls.CheckBox)(target));
            
            #line 1261 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.ChkLinerActive.Checked += new System.Windows.RoutedEventHandler(this.ChkLinerActive_Changed);
            
            #line default
            #line hidden
            
            #line 1261 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.ChkLinerActive.Unchecked += new System.Windows.RoutedEventHandler(this.ChkLinerActive_Changed);
            
            #line default
            #line hidden
            return;
            case 210:
            this.TxtLinerFolder = ((System.Windows.Controls.TextBox)(target));
            return;
            case 211:
            
            #line 1269 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnLinerFolder_Click);
            
            #line default
            #line hidden
            return;
            case 212:
            this.TxtLinerFileCount = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 213:
            this.TxtLinerEveryN = ((System.Windows.Controls.TextBox)(target));
            return;
            case 214:
            this.SliderLinerVolume = ((System.Windows.Controls.Slider)(target));
            return;
            case 215:
            this.CboLinerDuck = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 216:
            this.TxtLinerStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 217:
            this.TxtLinerLastPlayed = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 218:
            
            #line 1301 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnLinerTest_Click);
            
            #line default
            #line hidden
            return;
            case 219:
            this.TxtLinerHistory = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 220:
            this.PanelTabClima = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 221:
            this.ChkWeatherActive = ((System.Windows.Controls.CheckBox)(target));
            
            #line 1314 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.ChkWeatherActive.Checked += new System.Windows.RoutedEventHandler(this.ChkWeatherActive_Changed);
            
            #line default
            #line hidden
            
            #line 1314 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.ChkWeatherActive.Unchecked += new System.Windows.RoutedEventHandler(this.ChkWeatherActive_Changed);
            
            #line default
            #line hidden
            return;
            case 222:
            this.TxtWeatherCityQuery = ((System.Windows.Controls.TextBox)(target));
            return;
            case 223:
            
            #line 1321 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnWeatherSearch_Click);
            
            #line default
            #line hidden
            return;
            case 224:
            this.CboWeatherCityResults = ((System.Windows.Controls.ComboBox)(target));
            
            #line 1330 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            this.CboWeatherCityResults.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.CboWeatherCityResults_SelectionChanged);
            
            #line default
            #line hidden
            return;
            case 225:
            this.TxtWeatherLocationStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 226:
            this.TxtWeatherFrom = ((System.Windows.Controls.TextBox)(target));
            return;
            case 227:
            this.TxtWeatherTo = ((System.Windows.Controls.TextBox)(target));
            return;
            case 228:
            this.CboWeatherEntry = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 229:
            this.CboWeatherUnit = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 230:
            
            #line 1363 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.TextBlock)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.TxtWeatherRefreshVoices_Click);
            
            #line default
            #line hidden
            return;
            case 231:
            this.CboWeatherVoice = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 232:
            this.SliderWeatherRate = ((System.Windows.Controls.Slider)(target));
            return;
            case 233:
            this.ChkWLun = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 234:
            this.ChkWMar = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 235:
            this.ChkWMie = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 236:
            this.ChkWJue = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 237:
            this.ChkWVie = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 238:
            this.ChkWSab = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 239:
            this.ChkWDom = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 240:
            this.TxtWeatherTemplate = ((System.Windows.Controls.TextBox)(target));
            return;
            case 241:
            this.TxtWeatherStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 242:
            this.TxtWeatherReport = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 243:
            
            #line 1442 "..\..\..\..\Views\Estudio\EstudioView.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnWeatherTest_Click);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
