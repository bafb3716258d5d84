#pragma warning disable 9113
namespace RALVALIA.App.RALVALIA_App_XamlTypeInfo
{
    using global::System;
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.UI.Xaml.Automation.Controls;
    using global::Microsoft.UI.Xaml.Automation.Peers;
    using global::Microsoft.UI.Xaml.Automation.Provider;
    using global::Microsoft.UI.Xaml.Automation.Text;
    using global::Microsoft.UI.Xaml.Controls;
    using global::Microsoft.UI.Xaml.Controls.Primitives;
    using global::Microsoft.UI.Xaml.Data;
    using global::Microsoft.UI.Xaml.Documents;
    using global::Microsoft.UI.Xaml.Input;
    using global::Microsoft.UI.Xaml.Interop;
    using global::Microsoft.UI.Xaml.Media;
    using global::Microsoft.UI.Xaml.Resources;
    using global::Microsoft.UI.Xaml.Shapes;
    using global::Microsoft.UI.Xaml.XamlTypeInfo;
    using global::System.Collections.Generic;
    using global::System.Windows.Input;
    using global::Windows.UI.Text;
    partial class XamlTypeInfoProvider
    {
        List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> OtherProviders
        {
            get
            {
                if (_otherProviders is null)
                {
                    List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> metadataProviders = new List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider>();
                    global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider xcp = new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();
                    metadataProviders.Add(xcp);
                    _otherProviders = metadataProviders;
                }
                return _otherProviders;
            }
        }
        global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForName(string typeName)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType moreCompleteType = null;
            foreach(global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider provider in OtherProviders)
            {
                xamlType = provider.GetXamlType(typeName);
                if (xamlType != null)
                {
                    if (xamlType.IsConstructible)
                    {
                        return xamlType;
                    }

                    moreCompleteType = xamlType;
                }
            }
            return moreCompleteType;
        }

        global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForType(global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType moreCompleteType = null;
            foreach(global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider provider in OtherProviders)
            {
                xamlType = provider.GetXamlType(type);
                if (xamlType != null)
                {
                    if (xamlType.IsConstructible)
                    {
                        return xamlType;
                    }

                    moreCompleteType = xamlType;
                }
            }
            return moreCompleteType;
        }

        object get_0_XamlControlsResources_UseCompactResources(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance;
             return that.UseCompactResources;
        }
        void set_0_XamlControlsResources_UseCompactResources(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance;
             that.UseCompactResources = (global::System.Boolean)Value;
        }
        object get_1_BrandGlyph_Kind(object instance)
        {
             var that = (global::RALVALIA.App.Brand.BrandGlyph)instance;
             return that.Kind;
        }
        void set_1_BrandGlyph_Kind(object instance, object Value)
        {
             var that = (global::RALVALIA.App.Brand.BrandGlyph)instance;
             that.Kind = (global::RALVALIA.App.Brand.BrandGlyphKind)Value;
        }
        object get_2_ProgressRing_IsActive(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
             return that.IsActive;
        }
        void set_2_ProgressRing_IsActive(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
             that.IsActive = (global::System.Boolean)Value;
        }
        object get_3_ProgressRing_IsIndeterminate(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
             return that.IsIndeterminate;
        }
        void set_3_ProgressRing_IsIndeterminate(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
             that.IsIndeterminate = (global::System.Boolean)Value;
        }
        object get_4_ProgressRing_Maximum(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
             return that.Maximum;
        }
        void set_4_ProgressRing_Maximum(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
             that.Maximum = (global::System.Double)Value;
        }
        object get_5_ProgressRing_Minimum(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
             return that.Minimum;
        }
        void set_5_ProgressRing_Minimum(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
             that.Minimum = (global::System.Double)Value;
        }
        object get_6_ProgressRing_TemplateSettings(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
             return that.TemplateSettings;
        }
        object get_7_ProgressRing_Value(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
             return that.Value;
        }
        void set_7_ProgressRing_Value(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
             that.Value = (global::System.Double)Value;
        }
        object get_8_DoneTilePanel_Layout(object instance)
        {
             var that = (global::RALVALIA.App.Done.DoneTilePanel)instance;
             return that.Layout;
        }
        object get_9_DoneWindow_Handle(object instance)
        {
             var that = (global::RALVALIA.App.Done.DoneWindow)instance;
             return that.Handle;
        }
        object get_10_DoneWindow_TileLayout(object instance)
        {
             var that = (global::RALVALIA.App.Done.DoneWindow)instance;
             return that.TileLayout;
        }
        object get_11_MarkupRichEditBox_Services(object instance)
        {
             var that = (global::RALVALIA.App.Editor.MarkupRichEditBox)instance;
             return that.Services;
        }
        void set_11_MarkupRichEditBox_Services(object instance, object Value)
        {
             var that = (global::RALVALIA.App.Editor.MarkupRichEditBox)instance;
             that.Services = (global::RALVALIA.App.Editor.IMarkupEditorServices)Value;
        }
        object get_12_MarkupRichEditBox_HidesMarkers(object instance)
        {
             var that = (global::RALVALIA.App.Editor.MarkupRichEditBox)instance;
             return that.HidesMarkers;
        }
        void set_12_MarkupRichEditBox_HidesMarkers(object instance, object Value)
        {
             var that = (global::RALVALIA.App.Editor.MarkupRichEditBox)instance;
             that.HidesMarkers = (global::System.Boolean)Value;
        }
        object get_13_MarkupRichEditBox_LineHeight(object instance)
        {
             var that = (global::RALVALIA.App.Editor.MarkupRichEditBox)instance;
             return that.LineHeight;
        }
        void set_13_MarkupRichEditBox_LineHeight(object instance, object Value)
        {
             var that = (global::RALVALIA.App.Editor.MarkupRichEditBox)instance;
             that.LineHeight = (global::System.Double)Value;
        }
        object get_14_MarkupRichEditBox_ScriptText(object instance)
        {
             var that = (global::RALVALIA.App.Editor.MarkupRichEditBox)instance;
             return that.ScriptText;
        }
        object get_15_MarkupRichEditBox_CanUndo(object instance)
        {
             var that = (global::RALVALIA.App.Editor.MarkupRichEditBox)instance;
             return that.CanUndo;
        }
        object get_16_MarkupRichEditBox_CanRedo(object instance)
        {
             var that = (global::RALVALIA.App.Editor.MarkupRichEditBox)instance;
             return that.CanRedo;
        }
        object get_17_MarkupRichEditBox_RestyleCount(object instance)
        {
             var that = (global::RALVALIA.App.Editor.MarkupRichEditBox)instance;
             return that.RestyleCount;
        }
        object get_18_MarkupRichEditBox_RestyleTicks(object instance)
        {
             var that = (global::RALVALIA.App.Editor.MarkupRichEditBox)instance;
             return that.RestyleTicks;
        }
        object get_19_MarkupRichEditBox_RestylesDuringComposition(object instance)
        {
             var that = (global::RALVALIA.App.Editor.MarkupRichEditBox)instance;
             return that.RestylesDuringComposition;
        }
        object get_20_MarkupRichEditBox_Selection(object instance)
        {
             var that = (global::RALVALIA.App.Editor.MarkupRichEditBox)instance;
             return that.Selection;
        }
        object get_21_MetaFlowPanel_HorizontalSpacing(object instance)
        {
             var that = (global::RALVALIA.App.Editor.MetaFlowPanel)instance;
             return that.HorizontalSpacing;
        }
        void set_21_MetaFlowPanel_HorizontalSpacing(object instance, object Value)
        {
             var that = (global::RALVALIA.App.Editor.MetaFlowPanel)instance;
             that.HorizontalSpacing = (global::System.Double)Value;
        }
        object get_22_MetaFlowPanel_VerticalSpacing(object instance)
        {
             var that = (global::RALVALIA.App.Editor.MetaFlowPanel)instance;
             return that.VerticalSpacing;
        }
        void set_22_MetaFlowPanel_VerticalSpacing(object instance, object Value)
        {
             var that = (global::RALVALIA.App.Editor.MetaFlowPanel)instance;
             that.VerticalSpacing = (global::System.Double)Value;
        }
        object get_23_ScriptEditorView_ViewModel(object instance)
        {
             var that = (global::RALVALIA.App.Editor.ScriptEditorView)instance;
             return that.ViewModel;
        }
        object get_24_ScriptEditorView_TextControl(object instance)
        {
             var that = (global::RALVALIA.App.Editor.ScriptEditorView)instance;
             return that.TextControl;
        }
        object get_25_QuietButton_KeyHint(object instance)
        {
             var that = (global::RALVALIA.App.FirstRun.QuietButton)instance;
             return that.KeyHint;
        }
        void set_25_QuietButton_KeyHint(object instance, object Value)
        {
             var that = (global::RALVALIA.App.FirstRun.QuietButton)instance;
             that.KeyHint = (global::System.String)Value;
        }
        object get_26_QuietButton_Label(object instance)
        {
             var that = (global::RALVALIA.App.FirstRun.QuietButton)instance;
             return that.Label;
        }
        void set_26_QuietButton_Label(object instance, object Value)
        {
             var that = (global::RALVALIA.App.FirstRun.QuietButton)instance;
             that.Label = (global::System.String)Value;
        }
        object get_27_FirstRunWindow_ViewModel(object instance)
        {
             var that = (global::RALVALIA.App.FirstRun.FirstRunWindow)instance;
             return that.ViewModel;
        }
        object get_28_LibrarySidebar_ViewModel(object instance)
        {
             var that = (global::RALVALIA.App.Library.LibrarySidebar)instance;
             return that.ViewModel;
        }
        object get_29_HomeShell_Main(object instance)
        {
             var that = (global::RALVALIA.App.Shell.HomeShell)instance;
             return that.Main;
        }
        object get_30_HomeShell_Library(object instance)
        {
             var that = (global::RALVALIA.App.Shell.HomeShell)instance;
             return that.Library;
        }
        object get_31_HomeShell_TitleBarElement(object instance)
        {
             var that = (global::RALVALIA.App.Shell.HomeShell)instance;
             return that.TitleBarElement;
        }
        object get_32_HomeShell_MinimumWidth(object instance)
        {
             var that = (global::RALVALIA.App.Shell.HomeShell)instance;
             return that.MinimumWidth;
        }
        object get_33_MainWindow_ViewModel(object instance)
        {
             var that = (global::MainWindow)instance;
             return that.ViewModel;
        }
        object get_34_MainWindow_SessionEnding(object instance)
        {
             var that = (global::MainWindow)instance;
             return that.SessionEnding;
        }
        void set_34_MainWindow_SessionEnding(object instance, object Value)
        {
             var that = (global::MainWindow)instance;
             that.SessionEnding = (global::System.Action)Value;
        }
        object get_35_MainWindow_CanEndSystemSession(object instance)
        {
             var that = (global::MainWindow)instance;
             return that.CanEndSystemSession;
        }
        void set_35_MainWindow_CanEndSystemSession(object instance, object Value)
        {
             var that = (global::MainWindow)instance;
             that.CanEndSystemSession = (global::System.Func<global::System.Boolean>)Value;
        }
        object get_36_MainWindow_CanCompleteDeferredQuit(object instance)
        {
             var that = (global::MainWindow)instance;
             return that.CanCompleteDeferredQuit;
        }
        void set_36_MainWindow_CanCompleteDeferredQuit(object instance, object Value)
        {
             var that = (global::MainWindow)instance;
             that.CanCompleteDeferredQuit = (global::System.Func<global::System.Boolean>)Value;
        }
        object get_37_MainWindow_FlushNativeBeforeQuit(object instance)
        {
             var that = (global::MainWindow)instance;
             return that.FlushNativeBeforeQuit;
        }
        void set_37_MainWindow_FlushNativeBeforeQuit(object instance, object Value)
        {
             var that = (global::MainWindow)instance;
             that.FlushNativeBeforeQuit = (global::System.Func<global::System.Boolean>)Value;
        }
        object get_38_MainWindow_Library(object instance)
        {
             var that = (global::MainWindow)instance;
             return that.Library;
        }
        void set_39_CountdownOverlay_Mirrored(object instance, object Value)
        {
             var that = (global::RALVALIA.App.Prompter.CountdownOverlay)instance;
             that.Mirrored = (global::System.Boolean)Value;
        }
        object get_40_CountdownOverlay_Stage(object instance)
        {
             var that = (global::RALVALIA.App.Prompter.CountdownOverlay)instance;
             return that.Stage;
        }
        object get_41_CountdownOverlay_IsUp(object instance)
        {
             var that = (global::RALVALIA.App.Prompter.CountdownOverlay)instance;
             return that.IsUp;
        }
        object get_42_PaceWing_EtaWingOn(object instance)
        {
             var that = (global::RALVALIA.App.Prompter.PaceWing)instance;
             return that.EtaWingOn;
        }
        void set_42_PaceWing_EtaWingOn(object instance, object Value)
        {
             var that = (global::RALVALIA.App.Prompter.PaceWing)instance;
             that.EtaWingOn = (global::System.Boolean)Value;
        }
        object get_43_PaceWing_HoldCardUp(object instance)
        {
             var that = (global::RALVALIA.App.Prompter.PaceWing)instance;
             return that.HoldCardUp;
        }
        void set_43_PaceWing_HoldCardUp(object instance, object Value)
        {
             var that = (global::RALVALIA.App.Prompter.PaceWing)instance;
             that.HoldCardUp = (global::System.Boolean)Value;
        }
        object get_44_PaceWing_RemindersEnabled(object instance)
        {
             var that = (global::RALVALIA.App.Prompter.PaceWing)instance;
             return that.RemindersEnabled;
        }
        void set_44_PaceWing_RemindersEnabled(object instance, object Value)
        {
             var that = (global::RALVALIA.App.Prompter.PaceWing)instance;
             that.RemindersEnabled = (global::System.Boolean)Value;
        }
        void set_45_PaceWing_BodyFontSize(object instance, object Value)
        {
             var that = (global::RALVALIA.App.Prompter.PaceWing)instance;
             that.BodyFontSize = (global::System.Double)Value;
        }
        object get_46_PrompterView_TextSize(object instance)
        {
             var that = (global::RALVALIA.App.Prompter.PrompterView)instance;
             return that.TextSize;
        }
        void set_46_PrompterView_TextSize(object instance, object Value)
        {
             var that = (global::RALVALIA.App.Prompter.PrompterView)instance;
             that.TextSize = (global::System.Double)Value;
        }
        object get_47_PrompterView_DyslexiaFriendly(object instance)
        {
             var that = (global::RALVALIA.App.Prompter.PrompterView)instance;
             return that.DyslexiaFriendly;
        }
        void set_47_PrompterView_DyslexiaFriendly(object instance, object Value)
        {
             var that = (global::RALVALIA.App.Prompter.PrompterView)instance;
             that.DyslexiaFriendly = (global::System.Boolean)Value;
        }
        void set_48_PrompterView_Mirrored(object instance, object Value)
        {
             var that = (global::RALVALIA.App.Prompter.PrompterView)instance;
             that.Mirrored = (global::System.Boolean)Value;
        }
        object get_49_PrompterView_Pitch(object instance)
        {
             var that = (global::RALVALIA.App.Prompter.PrompterView)instance;
             return that.Pitch;
        }
        object get_50_PrompterView_TopInset(object instance)
        {
             var that = (global::RALVALIA.App.Prompter.PrompterView)instance;
             return that.TopInset;
        }
        object get_51_PrompterView_ViewportHeight(object instance)
        {
             var that = (global::RALVALIA.App.Prompter.PrompterView)instance;
             return that.ViewportHeight;
        }
        object get_52_PrompterView_StripHeight(object instance)
        {
             var that = (global::RALVALIA.App.Prompter.PrompterView)instance;
             return that.StripHeight;
        }
        object get_53_PrompterView_PreferredWidth(object instance)
        {
             var that = (global::RALVALIA.App.Prompter.PrompterView)instance;
             return that.PreferredWidth;
        }
        void set_54_SecondRegionView_Mirrored(object instance, object Value)
        {
             var that = (global::RALVALIA.App.Prompter.SecondRegionView)instance;
             that.Mirrored = (global::System.Boolean)Value;
        }
        object get_55_TalkClockCapsule_EtaWingOn(object instance)
        {
             var that = (global::RALVALIA.App.Prompter.TalkClockCapsule)instance;
             return that.EtaWingOn;
        }
        void set_55_TalkClockCapsule_EtaWingOn(object instance, object Value)
        {
             var that = (global::RALVALIA.App.Prompter.TalkClockCapsule)instance;
             that.EtaWingOn = (global::System.Boolean)Value;
        }
        object get_56_TalkClockCapsule_TargetArmed(object instance)
        {
             var that = (global::RALVALIA.App.Prompter.TalkClockCapsule)instance;
             return that.TargetArmed;
        }
        void set_56_TalkClockCapsule_TargetArmed(object instance, object Value)
        {
             var that = (global::RALVALIA.App.Prompter.TalkClockCapsule)instance;
             that.TargetArmed = (global::System.Boolean)Value;
        }
        void set_57_TalkClockCapsule_BodyFontSize(object instance, object Value)
        {
             var that = (global::RALVALIA.App.Prompter.TalkClockCapsule)instance;
             that.BodyFontSize = (global::System.Double)Value;
        }
        object get_58_AccessibilityPage_ViewModel(object instance)
        {
             var that = (global::RALVALIA.App.Settings.AccessibilityPage)instance;
             return that.ViewModel;
        }
        object get_59_GeneralPage_Updater(object instance)
        {
             var that = (global::RALVALIA.App.Settings.GeneralPage)instance;
             return that.Updater;
        }
        object get_60_GeneralPage_ViewModel(object instance)
        {
             var that = (global::RALVALIA.App.Settings.GeneralPage)instance;
             return that.ViewModel;
        }
        object get_61_ItemsRepeater_ItemTemplate(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
             return that.ItemTemplate;
        }
        void set_61_ItemsRepeater_ItemTemplate(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
             that.ItemTemplate = (global::System.Object)Value;
        }
        object get_62_ItemsRepeater_ItemsSource(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
             return that.ItemsSource;
        }
        void set_62_ItemsRepeater_ItemsSource(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
             that.ItemsSource = (global::System.Object)Value;
        }
        object get_63_ItemsRepeater_Layout(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
             return that.Layout;
        }
        void set_63_ItemsRepeater_Layout(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
             that.Layout = (global::Microsoft.UI.Xaml.Controls.Layout)Value;
        }
        object get_64_ItemsRepeater_Background(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
             return that.Background;
        }
        void set_64_ItemsRepeater_Background(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
             that.Background = (global::Microsoft.UI.Xaml.Media.Brush)Value;
        }
        object get_65_ItemsRepeater_HorizontalCacheLength(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
             return that.HorizontalCacheLength;
        }
        void set_65_ItemsRepeater_HorizontalCacheLength(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
             that.HorizontalCacheLength = (global::System.Double)Value;
        }
        object get_66_ItemsRepeater_ItemTransitionProvider(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
             return that.ItemTransitionProvider;
        }
        void set_66_ItemsRepeater_ItemTransitionProvider(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
             that.ItemTransitionProvider = (global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider)Value;
        }
        object get_67_ItemsRepeater_ItemsSourceView(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
             return that.ItemsSourceView;
        }
        object get_68_ItemsRepeater_VerticalCacheLength(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
             return that.VerticalCacheLength;
        }
        void set_68_ItemsRepeater_VerticalCacheLength(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance;
             that.VerticalCacheLength = (global::System.Double)Value;
        }
        object get_69_StackLayout_Spacing(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.StackLayout)instance;
             return that.Spacing;
        }
        void set_69_StackLayout_Spacing(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.StackLayout)instance;
             that.Spacing = (global::System.Double)Value;
        }
        object get_70_StackLayout_Orientation(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.StackLayout)instance;
             return that.Orientation;
        }
        void set_70_StackLayout_Orientation(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.StackLayout)instance;
             that.Orientation = (global::Microsoft.UI.Xaml.Controls.Orientation)Value;
        }
        object get_71_Layout_IndexBasedLayoutOrientation(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.Layout)instance;
             return that.IndexBasedLayoutOrientation;
        }
        object get_72_KeysPage_ViewModel(object instance)
        {
             var that = (global::RALVALIA.App.Settings.KeysPage)instance;
             return that.ViewModel;
        }
        object get_73_KeysPage_Rows(object instance)
        {
             var that = (global::RALVALIA.App.Settings.KeysPage)instance;
             return that.Rows;
        }
        object get_74_InfoBar_Content(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             return that.Content;
        }
        void set_74_InfoBar_Content(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             that.Content = (global::System.Object)Value;
        }
        object get_75_InfoBar_IsClosable(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             return that.IsClosable;
        }
        void set_75_InfoBar_IsClosable(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             that.IsClosable = (global::System.Boolean)Value;
        }
        object get_76_InfoBar_ActionButton(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             return that.ActionButton;
        }
        void set_76_InfoBar_ActionButton(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             that.ActionButton = (global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)Value;
        }
        object get_77_InfoBar_CloseButtonCommand(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             return that.CloseButtonCommand;
        }
        void set_77_InfoBar_CloseButtonCommand(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             that.CloseButtonCommand = (global::System.Windows.Input.ICommand)Value;
        }
        object get_78_InfoBar_CloseButtonCommandParameter(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             return that.CloseButtonCommandParameter;
        }
        void set_78_InfoBar_CloseButtonCommandParameter(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             that.CloseButtonCommandParameter = (global::System.Object)Value;
        }
        object get_79_InfoBar_CloseButtonStyle(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             return that.CloseButtonStyle;
        }
        void set_79_InfoBar_CloseButtonStyle(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             that.CloseButtonStyle = (global::Microsoft.UI.Xaml.Style)Value;
        }
        object get_80_InfoBar_ContentTemplate(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             return that.ContentTemplate;
        }
        void set_80_InfoBar_ContentTemplate(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             that.ContentTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }
        object get_81_InfoBar_IconSource(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             return that.IconSource;
        }
        void set_81_InfoBar_IconSource(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             that.IconSource = (global::Microsoft.UI.Xaml.Controls.IconSource)Value;
        }
        object get_82_InfoBar_IsIconVisible(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             return that.IsIconVisible;
        }
        void set_82_InfoBar_IsIconVisible(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             that.IsIconVisible = (global::System.Boolean)Value;
        }
        object get_83_InfoBar_IsOpen(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             return that.IsOpen;
        }
        void set_83_InfoBar_IsOpen(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             that.IsOpen = (global::System.Boolean)Value;
        }
        object get_84_InfoBar_Message(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             return that.Message;
        }
        void set_84_InfoBar_Message(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             that.Message = (global::System.String)Value;
        }
        object get_85_InfoBar_Severity(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             return that.Severity;
        }
        void set_85_InfoBar_Severity(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             that.Severity = (global::Microsoft.UI.Xaml.Controls.InfoBarSeverity)Value;
        }
        object get_86_InfoBar_TemplateSettings(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             return that.TemplateSettings;
        }
        object get_87_InfoBar_Title(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             return that.Title;
        }
        void set_87_InfoBar_Title(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
             that.Title = (global::System.String)Value;
        }
        object get_88_LicensePage_ViewModel(object instance)
        {
             var that = (global::RALVALIA.App.Settings.LicensePage)instance;
             return that.ViewModel;
        }
        object get_89_LicensePage_CheckoutPlansLine(object instance)
        {
             var that = (global::RALVALIA.App.Settings.LicensePage)instance;
             return that.CheckoutPlansLine;
        }
        object get_90_LicensePage_UpdateNotice(object instance)
        {
             var that = (global::RALVALIA.App.Settings.LicensePage)instance;
             return that.UpdateNotice;
        }
        object get_91_LicensePage_UpdateAction(object instance)
        {
             var that = (global::RALVALIA.App.Settings.LicensePage)instance;
             return that.UpdateAction;
        }
        object get_92_LicensePage_DownloadUri(object instance)
        {
             var that = (global::RALVALIA.App.Settings.LicensePage)instance;
             return that.DownloadUri;
        }
        object get_93_Expander_Header(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
             return that.Header;
        }
        void set_93_Expander_Header(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
             that.Header = (global::System.Object)Value;
        }
        object get_94_Expander_IsExpanded(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
             return that.IsExpanded;
        }
        void set_94_Expander_IsExpanded(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
             that.IsExpanded = (global::System.Boolean)Value;
        }
        object get_95_Expander_ExpandDirection(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
             return that.ExpandDirection;
        }
        void set_95_Expander_ExpandDirection(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
             that.ExpandDirection = (global::Microsoft.UI.Xaml.Controls.ExpandDirection)Value;
        }
        object get_96_Expander_HeaderTemplate(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
             return that.HeaderTemplate;
        }
        void set_96_Expander_HeaderTemplate(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
             that.HeaderTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }
        object get_97_Expander_HeaderTemplateSelector(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
             return that.HeaderTemplateSelector;
        }
        void set_97_Expander_HeaderTemplateSelector(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
             that.HeaderTemplateSelector = (global::Microsoft.UI.Xaml.Controls.DataTemplateSelector)Value;
        }
        object get_98_Expander_TemplateSettings(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
             return that.TemplateSettings;
        }
        object get_99_NumberBox_Maximum(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
             return that.Maximum;
        }
        void set_99_NumberBox_Maximum(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
             that.Maximum = (global::System.Double)Value;
        }
        object get_100_NumberBox_Minimum(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
             return that.Minimum;
        }
        void set_100_NumberBox_Minimum(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
             that.Minimum = (global::System.Double)Value;
        }
        object get_101_NumberBox_SpinButtonPlacementMode(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
             return that.SpinButtonPlacementMode;
        }
        void set_101_NumberBox_SpinButtonPlacementMode(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
             that.SpinButtonPlacementMode = (global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode)Value;
        }
        object get_102_NumberBox_Value(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
             return that.Value;
        }
        void set_102_NumberBox_Value(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
             that.Value = (global::System.Double)Value;
        }
        object get_103_NumberBox_AcceptsExpression(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
             return that.AcceptsExpression;
        }
        void set_103_NumberBox_AcceptsExpression(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
             that.AcceptsExpression = (global::System.Boolean)Value;
        }
        object get_104_NumberBox_Description(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
             return that.Description;
        }
        void set_104_NumberBox_Description(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
             that.Description = (global::System.Object)Value;
        }
        object get_105_NumberBox_Header(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
             return that.Header;
        }
        void set_105_NumberBox_Header(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
             that.Header = (global::System.Object)Value;
        }
        object get_106_NumberBox_HeaderTemplate(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
             return that.HeaderTemplate;
        }
        void set_106_NumberBox_HeaderTemplate(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
             that.HeaderTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }
        object get_107_NumberBox_IsWrapEnabled(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
             return that.IsWrapEnabled;
        }
        void set_107_NumberBox_IsWrapEnabled(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
             that.IsWrapEnabled = (global::System.Boolean)Value;
        }
        object get_108_NumberBox_LargeChange(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
             return that.LargeChange;
        }
        void set_108_NumberBox_LargeChange(object instance, object Value)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
             that.LargeChange = (global::System.Double)Value;
        }
        object get_109_NumberBox_NumberFormatter(object instance)
        {
             var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
             return that.NumberFormatter;
        }
    }
}
#pragma warning restore 9113
