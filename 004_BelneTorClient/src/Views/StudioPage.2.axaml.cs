using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace BelneTor.Client.Views;

public partial class StudioPage : UserControl
{
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if(loadXaml)global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        var nameScope = this.FindNameScope();
        ScenesPanel = (global::Avalonia.Controls.StackPanel)nameScope?.Find<global::Avalonia.Controls.StackPanel>("ScenesPanel")!;
        
        AddSourceButton = (global::Avalonia.Controls.Button)nameScope?.Find<global::Avalonia.Controls.Button>("AddSourceButton")!;
        
        SourcesPanel = (global::Avalonia.Controls.StackPanel)nameScope?.Find<global::Avalonia.Controls.StackPanel>("SourcesPanel")!;
        
        RecBadge = (global::Avalonia.Controls.Border)nameScope?.Find<global::Avalonia.Controls.Border>("RecBadge")!;
        
        RecBadgeText = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("RecBadgeText")!;
        
        LiveBadge = (global::Avalonia.Controls.Border)nameScope?.Find<global::Avalonia.Controls.Border>("LiveBadge")!;
        
        LiveBadgeText = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("LiveBadgeText")!;
        
        PreviewInfo = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("PreviewInfo")!;
        
        PreviewHost = (global::Avalonia.Controls.Grid)nameScope?.Find<global::Avalonia.Controls.Grid>("PreviewHost")!;
        
        PreviewImage = (global::Avalonia.Controls.Image)nameScope?.Find<global::Avalonia.Controls.Image>("PreviewImage")!;
        
        PreviewPlaceholder = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("PreviewPlaceholder")!;
        
        SelectionCanvas = (global::Avalonia.Controls.Canvas)nameScope?.Find<global::Avalonia.Controls.Canvas>("SelectionCanvas")!;
        
        SelectionBox = (global::Avalonia.Controls.Border)nameScope?.Find<global::Avalonia.Controls.Border>("SelectionBox")!;
        
        SelectionHandle = (global::Avalonia.Controls.Border)nameScope?.Find<global::Avalonia.Controls.Border>("SelectionHandle")!;
        
        NoSourceText = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("NoSourceText")!;
        
        PropertiesPanel = (global::Avalonia.Controls.StackPanel)nameScope?.Find<global::Avalonia.Controls.StackPanel>("PropertiesPanel")!;
        
        SourceNameBox = (global::Avalonia.Controls.TextBox)nameScope?.Find<global::Avalonia.Controls.TextBox>("SourceNameBox")!;
        
        SourceKindText = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("SourceKindText")!;
        
        PosXBox = (global::Avalonia.Controls.TextBox)nameScope?.Find<global::Avalonia.Controls.TextBox>("PosXBox")!;
        
        PosYBox = (global::Avalonia.Controls.TextBox)nameScope?.Find<global::Avalonia.Controls.TextBox>("PosYBox")!;
        
        SizeWBox = (global::Avalonia.Controls.TextBox)nameScope?.Find<global::Avalonia.Controls.TextBox>("SizeWBox")!;
        
        SizeHBox = (global::Avalonia.Controls.TextBox)nameScope?.Find<global::Avalonia.Controls.TextBox>("SizeHBox")!;
        
        OpacitySlider = (global::Avalonia.Controls.Slider)nameScope?.Find<global::Avalonia.Controls.Slider>("OpacitySlider")!;
        
        OpacityText = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("OpacityText")!;
        
        KeepAspectCheck = (global::Avalonia.Controls.CheckBox)nameScope?.Find<global::Avalonia.Controls.CheckBox>("KeepAspectCheck")!;
        
        CropFillCheck = (global::Avalonia.Controls.CheckBox)nameScope?.Find<global::Avalonia.Controls.CheckBox>("CropFillCheck")!;
        
        MonitorProps = (global::Avalonia.Controls.Grid)nameScope?.Find<global::Avalonia.Controls.Grid>("MonitorProps")!;
        
        MonitorCombo = (global::Avalonia.Controls.ComboBox)nameScope?.Find<global::Avalonia.Controls.ComboBox>("MonitorCombo")!;
        
        MonitorCursorCheck = (global::Avalonia.Controls.CheckBox)nameScope?.Find<global::Avalonia.Controls.CheckBox>("MonitorCursorCheck")!;
        
        WindowProps = (global::Avalonia.Controls.StackPanel)nameScope?.Find<global::Avalonia.Controls.StackPanel>("WindowProps")!;
        
        WindowCombo = (global::Avalonia.Controls.ComboBox)nameScope?.Find<global::Avalonia.Controls.ComboBox>("WindowCombo")!;
        
        WindowCursorCheck = (global::Avalonia.Controls.CheckBox)nameScope?.Find<global::Avalonia.Controls.CheckBox>("WindowCursorCheck")!;
        
        ImageProps = (global::Avalonia.Controls.Grid)nameScope?.Find<global::Avalonia.Controls.Grid>("ImageProps")!;
        
        ImagePathText = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("ImagePathText")!;
        
        VideoProps = (global::Avalonia.Controls.StackPanel)nameScope?.Find<global::Avalonia.Controls.StackPanel>("VideoProps")!;
        
        VideoPathText = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("VideoPathText")!;
        
        VideoLoopCheck = (global::Avalonia.Controls.CheckBox)nameScope?.Find<global::Avalonia.Controls.CheckBox>("VideoLoopCheck")!;
        
        VideoAudioCheck = (global::Avalonia.Controls.CheckBox)nameScope?.Find<global::Avalonia.Controls.CheckBox>("VideoAudioCheck")!;
        
        ChromaProps = (global::Avalonia.Controls.Border)nameScope?.Find<global::Avalonia.Controls.Border>("ChromaProps")!;
        
        ChromaCheck = (global::Avalonia.Controls.CheckBox)nameScope?.Find<global::Avalonia.Controls.CheckBox>("ChromaCheck")!;
        
        ChromaOptions = (global::Avalonia.Controls.StackPanel)nameScope?.Find<global::Avalonia.Controls.StackPanel>("ChromaOptions")!;
        
        ChromaSwatch = (global::Avalonia.Controls.Border)nameScope?.Find<global::Avalonia.Controls.Border>("ChromaSwatch")!;
        
        ChromaColorBox = (global::Avalonia.Controls.TextBox)nameScope?.Find<global::Avalonia.Controls.TextBox>("ChromaColorBox")!;
        
        ChromaPickButton = (global::Avalonia.Controls.Button)nameScope?.Find<global::Avalonia.Controls.Button>("ChromaPickButton")!;
        
        ChromaPickText = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("ChromaPickText")!;
        
        ChromaSimilaritySlider = (global::Avalonia.Controls.Slider)nameScope?.Find<global::Avalonia.Controls.Slider>("ChromaSimilaritySlider")!;
        
        ChromaSimilarityText = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("ChromaSimilarityText")!;
        
        ChromaSmoothnessSlider = (global::Avalonia.Controls.Slider)nameScope?.Find<global::Avalonia.Controls.Slider>("ChromaSmoothnessSlider")!;
        
        ChromaSmoothnessText = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("ChromaSmoothnessText")!;
        
        ChromaSpillSlider = (global::Avalonia.Controls.Slider)nameScope?.Find<global::Avalonia.Controls.Slider>("ChromaSpillSlider")!;
        
        ChromaSpillText = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("ChromaSpillText")!;
        
        TextProps = (global::Avalonia.Controls.StackPanel)nameScope?.Find<global::Avalonia.Controls.StackPanel>("TextProps")!;
        
        TextContentBox = (global::Avalonia.Controls.TextBox)nameScope?.Find<global::Avalonia.Controls.TextBox>("TextContentBox")!;
        
        FontSizeBox = (global::Avalonia.Controls.TextBox)nameScope?.Find<global::Avalonia.Controls.TextBox>("FontSizeBox")!;
        
        TextColorCombo = (global::Avalonia.Controls.ComboBox)nameScope?.Find<global::Avalonia.Controls.ComboBox>("TextColorCombo")!;
        
        TextBackgroundCheck = (global::Avalonia.Controls.CheckBox)nameScope?.Find<global::Avalonia.Controls.CheckBox>("TextBackgroundCheck")!;
        
        TextBoldCheck = (global::Avalonia.Controls.CheckBox)nameScope?.Find<global::Avalonia.Controls.CheckBox>("TextBoldCheck")!;
        
        SourceErrorText = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("SourceErrorText")!;
        
        StreamButton = (global::Avalonia.Controls.Button)nameScope?.Find<global::Avalonia.Controls.Button>("StreamButton")!;
        
        StreamButtonText = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("StreamButtonText")!;
        
        RecordButton = (global::Avalonia.Controls.Button)nameScope?.Find<global::Avalonia.Controls.Button>("RecordButton")!;
        
        RecordButtonText = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("RecordButtonText")!;
        
        TargetText = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("TargetText")!;
        
        StatState = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("StatState")!;
        
        StatDuration = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("StatDuration")!;
        
        StatBitrate = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("StatBitrate")!;
        
        StatDropped = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("StatDropped")!;
        
        StatReconnects = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("StatReconnects")!;
        
        StatRecord = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("StatRecord")!;
        
        StatRender = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("StatRender")!;
        
        StatusMessage = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("StatusMessage")!;
        
        TransitionCut = (global::Avalonia.Controls.Button)nameScope?.Find<global::Avalonia.Controls.Button>("TransitionCut")!;
        
        TransitionFade = (global::Avalonia.Controls.Button)nameScope?.Find<global::Avalonia.Controls.Button>("TransitionFade")!;
        
        TransitionSlide = (global::Avalonia.Controls.Button)nameScope?.Find<global::Avalonia.Controls.Button>("TransitionSlide")!;
        
        TransitionMsText = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("TransitionMsText")!;
        
        TransitionSlider = (global::Avalonia.Controls.Slider)nameScope?.Find<global::Avalonia.Controls.Slider>("TransitionSlider")!;
        
        SystemMuteButton = (global::Avalonia.Controls.Button)nameScope?.Find<global::Avalonia.Controls.Button>("SystemMuteButton")!;
        
        SystemMuteIcon = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("SystemMuteIcon")!;
        
        SystemAudioLabel = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("SystemAudioLabel")!;
        
        SystemMeter = (global::Avalonia.Controls.Border)nameScope?.Find<global::Avalonia.Controls.Border>("SystemMeter")!;
        
        SystemVolumeSlider = (global::Avalonia.Controls.Slider)nameScope?.Find<global::Avalonia.Controls.Slider>("SystemVolumeSlider")!;
        
        MicMuteButton = (global::Avalonia.Controls.Button)nameScope?.Find<global::Avalonia.Controls.Button>("MicMuteButton")!;
        
        MicMuteIcon = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("MicMuteIcon")!;
        
        MicAudioLabel = (global::Avalonia.Controls.TextBlock)nameScope?.Find<global::Avalonia.Controls.TextBlock>("MicAudioLabel")!;
        
        MicMeter = (global::Avalonia.Controls.Border)nameScope?.Find<global::Avalonia.Controls.Border>("MicMeter")!;
        
        MicVolumeSlider = (global::Avalonia.Controls.Slider)nameScope?.Find<global::Avalonia.Controls.Slider>("MicVolumeSlider")!;
    }

    private void PostStatus(string status)
    {
        Dispatcher.UIThread.Post(() => ShowStatus(status));
    }
}
