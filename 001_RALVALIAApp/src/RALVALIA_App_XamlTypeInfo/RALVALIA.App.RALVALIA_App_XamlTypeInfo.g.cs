#pragma warning disable 1591

namespace RALVALIA.App.RALVALIA_App_XamlTypeInfo
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2609")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal partial class XamlTypeInfoProvider
    {
        private global::Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            global::System.String typeName = _typeNameTable[typeIndex];
            global::System.Type userType   = _typeTable[typeIndex];

            switch (typeIndex)
            {
                case 0/* <XamlControlsResources */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary")) {
                        Activator = Activate_0_XamlControlsResources,
                        StaticInitializer = StaticInitializer_0_XamlControlsResources,
                        DictionaryAdd = MapAdd_0_XamlControlsResources,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("UseCompactResources");
                    break;

                case 1:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 2:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 3:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;

                case 4/* <BrandGlyph */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_4_BrandGlyph,
                        StaticInitializer = StaticInitializer_4_BrandGlyph,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Kind");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 5:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 6/* global::RALVALIA.App.Brand.BrandGlyphKind */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum")) {
                        StaticInitializer = StaticInitializer_6_BrandGlyphKind,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Mark", global::RALVALIA.App.Brand.BrandGlyphKind.Mark);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Wordmark", global::RALVALIA.App.Brand.BrandGlyphKind.Wordmark);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 7/* global::System.Enum */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType")) {
                        StaticInitializer = StaticInitializer_7_Enum,
                    };
                    break;
                case 8/* global::System.ValueType */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object")) {
                        StaticInitializer = StaticInitializer_8_ValueType,
                    };
                    break;

                case 9/* <DoneProLinePanel */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Panel")) {
                        Activator = Activate_9_DoneProLinePanel,
                        StaticInitializer = StaticInitializer_9_DoneProLinePanel,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 10:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;

                case 11/* <ProgressRing */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control")) {
                        Activator = Activate_11_ProgressRing,
                        StaticInitializer = StaticInitializer_11_ProgressRing,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsActive");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsIndeterminate");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Maximum");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Minimum");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TemplateSettings");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Value");
                    break;
                case 12:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 13:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 14/* global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject")) {
                        StaticInitializer = StaticInitializer_14_ProgressRingTemplateSettings,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;
                case 15:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;

                case 16/* <DoneTilePanel */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Panel")) {
                        Activator = Activate_16_DoneTilePanel,
                        StaticInitializer = StaticInitializer_16_DoneTilePanel,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Layout");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 17/* global::RALVALIA.Core.Done.DoneTileLayout */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum")) {
                        StaticInitializer = StaticInitializer_17_DoneTileLayout,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Row", global::RALVALIA.Core.Done.DoneTileLayout.Row);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Grid", global::RALVALIA.Core.Done.DoneTileLayout.Grid);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Column", global::RALVALIA.Core.Done.DoneTileLayout.Column);
                    break;
                case 18/* <DoneWindow */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window")) {
                        StaticInitializer = StaticInitializer_18_DoneWindow,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Handle");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TileLayout");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 19:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 20/* global::System.IntPtr */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType")) {
                        StaticInitializer = StaticInitializer_20_IntPtr,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 21/* <DocumentToolsFlyout */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_21_DocumentToolsFlyout,
                        StaticInitializer = StaticInitializer_21_DocumentToolsFlyout,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 22/* <LearnWordsCard */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        StaticInitializer = StaticInitializer_22_LearnWordsCard,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 23/* <PaceTargetPanel */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_23_PaceTargetPanel,
                        StaticInitializer = StaticInitializer_23_PaceTargetPanel,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 24/* <MarkupRichEditBox */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RichEditBox")) {
                        Activator = Activate_24_MarkupRichEditBox,
                        StaticInitializer = StaticInitializer_24_MarkupRichEditBox,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Services");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HidesMarkers");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("LineHeight");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ScriptText");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanUndo");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanRedo");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("RestyleCount");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("RestyleTicks");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("RestylesDuringComposition");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Selection");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 25:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 26/* IMarkupEditorServices */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, null) {
                        StaticInitializer = StaticInitializer_26_IMarkupEditorServices,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 27:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 28:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 29:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 30/* Utf16Range */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType")) {
                        StaticInitializer = StaticInitializer_30_Utf16Range,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 31/* <TrickySpotMargin */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Canvas")) {
                        Activator = Activate_31_TrickySpotMargin,
                        StaticInitializer = StaticInitializer_31_TrickySpotMargin,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 32:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;

                case 33/* <MetaFlowPanel */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Panel")) {
                        Activator = Activate_33_MetaFlowPanel,
                        StaticInitializer = StaticInitializer_33_MetaFlowPanel,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HorizontalSpacing");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("VerticalSpacing");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 34/* <ScriptEditorView */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        StaticInitializer = StaticInitializer_34_ScriptEditorView,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TextControl");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 35/* ScriptEditorViewModel */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject")) {
                        StaticInitializer = StaticInitializer_35_ScriptEditorViewModel,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;
                case 36/* global::CommunityToolkit.Mvvm.ComponentModel.ObservableObject */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object")) {
                        StaticInitializer = StaticInitializer_36_ObservableObject,
                    };
                    break;

                case 37/* <QuietButton */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Button")) {
                        Activator = Activate_37_QuietButton,
                        StaticInitializer = StaticInitializer_37_QuietButton,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("KeyHint");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Label");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 38:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 39:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;

                case 40/* <VoiceSphere */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_40_VoiceSphere,
                        StaticInitializer = StaticInitializer_40_VoiceSphere,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 41/* <FirstRunWindow */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window")) {
                        StaticInitializer = StaticInitializer_41_FirstRunWindow,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 42/* FirstRunViewModel */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject")) {
                        StaticInitializer = StaticInitializer_42_FirstRunViewModel,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 43/* <HeroView */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_43_HeroView,
                        StaticInitializer = StaticInitializer_43_HeroView,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 44/* <ScriptRowTemplate */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary")) {
                        Activator = Activate_44_ScriptRowTemplate,
                        StaticInitializer = StaticInitializer_44_ScriptRowTemplate,
                        DictionaryAdd = MapAdd_44_ScriptRowTemplate,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 45/* <LibrarySidebar */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_45_LibrarySidebar,
                        StaticInitializer = StaticInitializer_45_LibrarySidebar,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 46/* LibraryViewModel */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject")) {
                        StaticInitializer = StaticInitializer_46_LibraryViewModel,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 47/* <HomeShell */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_47_HomeShell,
                        StaticInitializer = StaticInitializer_47_HomeShell,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Main");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Library");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TitleBarElement");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MinimumWidth");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 48/* MainViewModel */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject")) {
                        StaticInitializer = StaticInitializer_48_MainViewModel,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;
                case 49:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;

                case 50/* <MainWindow */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window")) {
                        StaticInitializer = StaticInitializer_50_MainWindow,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SessionEnding");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanEndSystemSession");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanCompleteDeferredQuit");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("FlushNativeBeforeQuit");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Library");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 51/* global::System.Action */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.MulticastDelegate")) {
                        StaticInitializer = StaticInitializer_51_Action,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;
                case 52/* global::System.MulticastDelegate */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Delegate")) {
                        StaticInitializer = StaticInitializer_52_MulticastDelegate,
                    };
                    break;
                case 53/* global::System.Delegate */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object")) {
                        StaticInitializer = StaticInitializer_53_Delegate,
                    };
                    break;
                case 54/* global::System.Func */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.MulticastDelegate")) {
                        StaticInitializer = StaticInitializer_54_Func,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 55/* <CountdownOverlay */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_55_CountdownOverlay,
                        StaticInitializer = StaticInitializer_55_CountdownOverlay,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Mirrored");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Stage");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsUp");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 56/* global::RALVALIA.Core.Prompter.CountdownStage */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum")) {
                        StaticInitializer = StaticInitializer_56_CountdownStage,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Idle", global::RALVALIA.Core.Prompter.CountdownStage.Idle);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Counting", global::RALVALIA.Core.Prompter.CountdownStage.Counting);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Preparing", global::RALVALIA.Core.Prompter.CountdownStage.Preparing);
                    break;

                case 57/* <PaceWing */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_57_PaceWing,
                        StaticInitializer = StaticInitializer_57_PaceWing,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("EtaWingOn");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HoldCardUp");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("RemindersEnabled");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("BodyFontSize");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 58/* <PrompterView */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_58_PrompterView,
                        StaticInitializer = StaticInitializer_58_PrompterView,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TextSize");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DyslexiaFriendly");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Mirrored");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Pitch");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TopInset");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewportHeight");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("StripHeight");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PreferredWidth");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 59/* <SecondRegionView */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_59_SecondRegionView,
                        StaticInitializer = StaticInitializer_59_SecondRegionView,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Mirrored");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 60/* <TalkClockCapsule */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_60_TalkClockCapsule,
                        StaticInitializer = StaticInitializer_60_TalkClockCapsule,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("EtaWingOn");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TargetArmed");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("BodyFontSize");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 61/* <PrompterWindow */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window")) {
                        StaticInitializer = StaticInitializer_61_PrompterWindow,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 62/* <AccessibilityPage */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        StaticInitializer = StaticInitializer_62_AccessibilityPage,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 63/* AccessibilityViewModel */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject")) {
                        StaticInitializer = StaticInitializer_63_AccessibilityViewModel,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 64/* <GeneralPage */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        StaticInitializer = StaticInitializer_64_GeneralPage,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Updater");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 65/* DirectUpdater */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject")) {
                        StaticInitializer = StaticInitializer_65_DirectUpdater,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 66/* GeneralViewModel */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject")) {
                        StaticInitializer = StaticInitializer_66_GeneralViewModel,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 67/* <ItemsRepeater */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.FrameworkElement")) {
                        Activator = Activate_67_ItemsRepeater,
                        StaticInitializer = StaticInitializer_67_ItemsRepeater,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetContentPropertyName("Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemTemplate");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ItemTemplate");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ItemsSource");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Layout");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Background");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HorizontalCacheLength");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ItemTransitionProvider");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ItemsSourceView");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("VerticalCacheLength");
                    break;
                case 68:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 69/* global::Microsoft.UI.Xaml.Controls.Layout */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject")) {
                        StaticInitializer = StaticInitializer_69_Layout,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IndexBasedLayoutOrientation");
                    break;
                case 70:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 71/* global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object")) {
                        StaticInitializer = StaticInitializer_71_ItemCollectionTransitionProvider,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;
                case 72/* global::Microsoft.UI.Xaml.Controls.ItemsSourceView */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object")) {
                        StaticInitializer = StaticInitializer_72_ItemsSourceView,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;
                case 73/* <StackLayout */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.VirtualizingLayout")) {
                        Activator = Activate_73_StackLayout,
                        StaticInitializer = StaticInitializer_73_StackLayout,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Spacing");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Orientation");
                    break;
                case 74/* <VirtualizingLayout */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Layout")) {
                        Activator = Activate_74_VirtualizingLayout,
                        StaticInitializer = StaticInitializer_74_VirtualizingLayout,
                    };
                    break;
                case 75:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 76/* global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum")) {
                        StaticInitializer = StaticInitializer_76_IndexBasedLayoutOrientation,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("None", global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation.None);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("TopToBottom", global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation.TopToBottom);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("LeftToRight", global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation.LeftToRight);
                    break;

                case 77/* <KeysPage */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        StaticInitializer = StaticInitializer_77_KeysPage,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Rows");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 78/* GlobalShortcutsViewModel */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object")) {
                        StaticInitializer = StaticInitializer_78_GlobalShortcutsViewModel,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;
                case 79/* global::System.Collections.Generic.IReadOnlyList */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, null) {
                        StaticInitializer = StaticInitializer_79_IReadOnlyList,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 80/* <InfoBar */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control")) {
                        Activator = Activate_80_InfoBar,
                        StaticInitializer = StaticInitializer_80_InfoBar,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetContentPropertyName("Microsoft.UI.Xaml.Controls.InfoBar.Content");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Content");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsClosable");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ActionButton");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CloseButtonCommand");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CloseButtonCommandParameter");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CloseButtonStyle");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ContentTemplate");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IconSource");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsIconVisible");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsOpen");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Message");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Severity");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TemplateSettings");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Title");
                    break;
                case 81:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 82/* global::System.Windows.Input.ICommand */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, null) {
                        StaticInitializer = StaticInitializer_82_ICommand,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;
                case 83:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 84:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 85:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 86/* global::Microsoft.UI.Xaml.Controls.InfoBarSeverity */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum")) {
                        StaticInitializer = StaticInitializer_86_InfoBarSeverity,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Informational", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Success", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Warning", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Error", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error);
                    break;
                case 87/* global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject")) {
                        StaticInitializer = StaticInitializer_87_InfoBarTemplateSettings,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 88/* <LicensePage */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        StaticInitializer = StaticInitializer_88_LicensePage,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CheckoutPlansLine");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("UpdateNotice");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("UpdateAction");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DownloadUri");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 89/* LicenseViewModel */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject")) {
                        StaticInitializer = StaticInitializer_89_LicenseViewModel,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;
                case 90/* global::System.Uri */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object")) {
                        StaticInitializer = StaticInitializer_90_Uri,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 91/* <Expander */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl")) {
                        Activator = Activate_91_Expander,
                        StaticInitializer = StaticInitializer_91_Expander,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Header");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsExpanded");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ExpandDirection");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HeaderTemplate");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HeaderTemplateSelector");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TemplateSettings");
                    break;
                case 92/* global::Microsoft.UI.Xaml.Controls.ExpandDirection */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum")) {
                        StaticInitializer = StaticInitializer_92_ExpandDirection,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Down", global::Microsoft.UI.Xaml.Controls.ExpandDirection.Down);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Up", global::Microsoft.UI.Xaml.Controls.ExpandDirection.Up);
                    break;
                case 93:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 94/* global::Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject")) {
                        StaticInitializer = StaticInitializer_94_ExpanderTemplateSettings,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 95/* <PrivacyPage */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        StaticInitializer = StaticInitializer_95_PrivacyPage,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 96/* <NumberBox */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control")) {
                        Activator = Activate_96_NumberBox,
                        StaticInitializer = StaticInitializer_96_NumberBox,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Maximum");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Minimum");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SpinButtonPlacementMode");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Value");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("AcceptsExpression");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Description");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Header");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HeaderTemplate");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsWrapEnabled");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("LargeChange");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("NumberFormatter");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PlaceholderText");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PreventKeyboardDisplayOnProgrammaticFocus");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectionFlyout");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectionHighlightColor");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SmallChange");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Text");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TextReadingOrder");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ValidationMode");
                    break;
                case 97/* global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum")) {
                        StaticInitializer = StaticInitializer_97_NumberBoxSpinButtonPlacementMode,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Hidden", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Hidden);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Compact", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Compact);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Inline", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Inline);
                    break;
                case 98/* INumberFormatter2 */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, null) {
                        StaticInitializer = StaticInitializer_98_INumberFormatter2,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;
                case 99:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 100:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 101:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 102/* global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum")) {
                        StaticInitializer = StaticInitializer_102_NumberBoxValidationMode,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("InvalidInputOverwritten", global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode.InvalidInputOverwritten);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Disabled", global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode.Disabled);
                    break;

                case 103/* <PrompterPage */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        StaticInitializer = StaticInitializer_103_PrompterPage,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 104/* PrompterSettingsViewModel */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject")) {
                        StaticInitializer = StaticInitializer_104_PrompterSettingsViewModel,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 105/* <NavigationView */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl")) {
                        Activator = Activate_105_NavigationView,
                        StaticInitializer = StaticInitializer_105_NavigationView,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsBackButtonVisible");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsPaneOpen");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsPaneToggleButtonVisible");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsSettingsVisible");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("OpenPaneLength");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PaneDisplayMode");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MenuItems");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("AlwaysShowHeader");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("AutoSuggestBox");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CompactModeThresholdWidth");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CompactPaneLength");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ContentOverlay");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DisplayMode");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ExpandedModeThresholdWidth");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("FooterMenuItems");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("FooterMenuItemsSource");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Header");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HeaderTemplate");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsBackEnabled");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsPaneVisible");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsTitleBarAutoPaddingEnabled");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MenuItemContainerStyle");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MenuItemContainerStyleSelector");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MenuItemTemplate");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MenuItemTemplateSelector");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MenuItemsSource");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("OverflowLabelMode");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PaneCustomContent");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PaneFooter");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PaneHeader");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PaneTitle");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PaneToggleButtonStyle");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectedItem");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectionFollowsFocus");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SettingsItem");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ShoulderNavigationEnabled");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TemplateSettings");
                    break;
                case 106/* global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum")) {
                        StaticInitializer = StaticInitializer_106_NavigationViewBackButtonVisible,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Collapsed", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Collapsed);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Visible", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Visible);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Auto);
                    break;
                case 107/* global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum")) {
                        StaticInitializer = StaticInitializer_107_NavigationViewPaneDisplayMode,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Auto);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Left", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Left);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Top", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Top);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("LeftCompact", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftCompact);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("LeftMinimal", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftMinimal);
                    break;
                case 108/* global::System.Collections.Generic.IList */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, null) {
                        StaticInitializer = StaticInitializer_108_IList,
                        CollectionAdd     = VectorAdd_108_IList,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;
                case 109:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 110/* global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum")) {
                        StaticInitializer = StaticInitializer_110_NavigationViewDisplayMode,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Minimal", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Minimal);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Compact", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Compact);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Expanded", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Expanded);
                    break;
                case 111:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 112/* global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum")) {
                        StaticInitializer = StaticInitializer_112_NavigationViewOverflowLabelMode,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("MoreLabel", global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.MoreLabel);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("NoLabel", global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.NoLabel);
                    break;
                case 113/* global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum")) {
                        StaticInitializer = StaticInitializer_113_NavigationViewSelectionFollowsFocus,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Disabled", global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Disabled);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Enabled", global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Enabled);
                    break;
                case 114/* global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum")) {
                        StaticInitializer = StaticInitializer_114_NavigationViewShoulderNavigationEnabled,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("WhenSelectionFollowsFocus", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.WhenSelectionFollowsFocus);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Always", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Always);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Never", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Never);
                    break;
                case 115/* global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject")) {
                        StaticInitializer = StaticInitializer_115_NavigationViewTemplateSettings,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 116/* <NavigationViewItem */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase")) {
                        Activator = Activate_116_NavigationViewItem,
                        StaticInitializer = StaticInitializer_116_NavigationViewItem,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Icon");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CompactPaneLength");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HasUnrealizedChildren");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("InfoBadge");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsChildSelected");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsExpanded");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MenuItems");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MenuItemsSource");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectsOnInvoked");
                    break;
                case 117/* <NavigationViewItemBase */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl")) {
                        StaticInitializer = StaticInitializer_117_NavigationViewItemBase,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsSelected");
                    break;
                case 118:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 119/* global::Microsoft.UI.Xaml.Controls.InfoBadge */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control")) {
                        StaticInitializer = StaticInitializer_119_InfoBadge,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 120/* <SettingsWindow */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window")) {
                        StaticInitializer = StaticInitializer_120_SettingsWindow,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 121/* <VoicePage */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        StaticInitializer = StaticInitializer_121_VoicePage,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 122/* MicrophoneViewModel */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject")) {
                        StaticInitializer = StaticInitializer_122_MicrophoneViewModel,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 123/* <ForgetMyVoiceRow */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        StaticInitializer = StaticInitializer_123_ForgetMyVoiceRow,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 124/* VoiceSettingsViewModel */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject")) {
                        StaticInitializer = StaticInitializer_124_VoiceSettingsViewModel,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 125/* <RecognizeMyVoiceRow */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        StaticInitializer = StaticInitializer_125_RecognizeMyVoiceRow,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 126/* <SetUpMyVoiceAgainRow */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        StaticInitializer = StaticInitializer_126_SetUpMyVoiceAgainRow,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 127/* <ProgressBar */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Primitives.RangeBase")) {
                        Activator = Activate_127_ProgressBar,
                        StaticInitializer = StaticInitializer_127_ProgressBar,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsIndeterminate");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ShowError");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ShowPaused");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TemplateSettings");
                    break;
                case 128:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 129/* global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject")) {
                        StaticInitializer = StaticInitializer_129_ProgressBarTemplateSettings,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 130/* <VoiceSetupView */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        StaticInitializer = StaticInitializer_130_VoiceSetupView,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 131/* GuidedVoiceReadViewModel */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject")) {
                        StaticInitializer = StaticInitializer_131_GuidedVoiceReadViewModel,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 132/* <EmptyLibrary */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_132_EmptyLibrary,
                        StaticInitializer = StaticInitializer_132_EmptyLibrary,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("AskedForScript");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("FormatList");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 133/* <SidebarSplitter */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl")) {
                        Activator = Activate_133_SidebarSplitter,
                        StaticInitializer = StaticInitializer_133_SidebarSplitter,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 134/* <HomeStatusBar */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_134_HomeStatusBar,
                        StaticInitializer = StaticInitializer_134_HomeStatusBar,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Phase");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("StatusText");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MicrophoneName");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PauseResumeCommand");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("StopCommand");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("VoiceSettingsCommand");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SettingsCommand");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 135/* global::RALVALIA.Core.Reading.ReadingPhase */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum")) {
                        StaticInitializer = StaticInitializer_135_ReadingPhase,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Idle", global::RALVALIA.Core.Reading.ReadingPhase.Idle);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Starting", global::RALVALIA.Core.Reading.ReadingPhase.Starting);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Reading", global::RALVALIA.Core.Reading.ReadingPhase.Reading);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Paused", global::RALVALIA.Core.Reading.ReadingPhase.Paused);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Ended", global::RALVALIA.Core.Reading.ReadingPhase.Ended);
                    break;

                case 136/* <SlidesPreviewHost */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_136_SlidesPreviewHost,
                        StaticInitializer = StaticInitializer_136_SlidesPreviewHost,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DisplayList");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Assets");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 137/* DisplayList */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object")) {
                        StaticInitializer = StaticInitializer_137_DisplayList,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;
                case 138/* global::System.Collections.Generic.IReadOnlyList */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, null) {
                        StaticInitializer = StaticInitializer_138_IReadOnlyList,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 139/* <SlidesAllSlidesView */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_139_SlidesAllSlidesView,
                        StaticInitializer = StaticInitializer_139_SlidesAllSlidesView,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 140/* <TalkBlockView */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_140_TalkBlockView,
                        StaticInitializer = StaticInitializer_140_TalkBlockView,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 141:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;

                case 142/* <SlidesTalkAndSlidesView */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_142_SlidesTalkAndSlidesView,
                        StaticInitializer = StaticInitializer_142_SlidesTalkAndSlidesView,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 143/* <BuildsInspector */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_143_BuildsInspector,
                        StaticInitializer = StaticInitializer_143_BuildsInspector,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 144/* <TalkComposerPage */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_144_TalkComposerPage,
                        StaticInitializer = StaticInitializer_144_TalkComposerPage,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Renderer");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 145/* SlideRenderer */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object")) {
                        StaticInitializer = StaticInitializer_145_SlideRenderer,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 146/* <DetailsPane */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_146_DetailsPane,
                        StaticInitializer = StaticInitializer_146_DetailsPane,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 147/* <FilmstripSlideList */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ListView")) {
                        Activator = Activate_147_FilmstripSlideList,
                        StaticInitializer = StaticInitializer_147_FilmstripSlideList,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PickedSummary");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 148:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;
                case 149:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;

                case 150/* <Filmstrip */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_150_Filmstrip,
                        StaticInitializer = StaticInitializer_150_Filmstrip,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 151/* <SlidesShapeGrid */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_151_SlidesShapeGrid,
                        StaticInitializer = StaticInitializer_151_SlidesShapeGrid,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 152/* <SlideCanvasControl */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_152_SlideCanvasControl,
                        StaticInitializer = StaticInitializer_152_SlideCanvasControl,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("LiveSnapshot");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ReduceMotion");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("LivePending");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DisplayList");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SlideScale");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Renderer");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectedElementIds");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 153/* LivePresentationSnapshot */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object")) {
                        StaticInitializer = StaticInitializer_153_LivePresentationSnapshot,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;
                case 154/* global::System.Collections.Generic.IReadOnlyList */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, null) {
                        StaticInitializer = StaticInitializer_154_IReadOnlyList,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 155/* <SlidesTableGridCanvas */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Canvas")) {
                        Activator = Activate_155_SlidesTableGridCanvas,
                        StaticInitializer = StaticInitializer_155_SlidesTableGridCanvas,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 156/* <SlideCanvas */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_156_SlideCanvas,
                        StaticInitializer = StaticInitializer_156_SlideCanvas,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Renderer");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 157/* <SlidesAnimationPreview */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        StaticInitializer = StaticInitializer_157_SlidesAnimationPreview,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 158/* <SlidesAppearanceInspector */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_158_SlidesAppearanceInspector,
                        StaticInitializer = StaticInitializer_158_SlidesAppearanceInspector,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 159/* <SlidesAppearanceMediaPreview */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        StaticInitializer = StaticInitializer_159_SlidesAppearanceMediaPreview,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 160/* <SlidesChartDataEditor */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_160_SlidesChartDataEditor,
                        StaticInitializer = StaticInitializer_160_SlidesChartDataEditor,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 161/* <ColorPicker */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control")) {
                        Activator = Activate_161_ColorPicker,
                        StaticInitializer = StaticInitializer_161_ColorPicker,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsMoreButtonVisible");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Color");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ColorSpectrumComponents");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ColorSpectrumShape");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsAlphaEnabled");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsAlphaSliderVisible");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsAlphaTextInputVisible");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsColorChannelTextInputVisible");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsColorPreviewVisible");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsColorSliderVisible");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsColorSpectrumVisible");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsHexInputVisible");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MaxHue");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MaxSaturation");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MaxValue");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MinHue");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MinSaturation");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MinValue");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Orientation");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PreviousColor");
                    break;
                case 162/* global::Windows.UI.Color */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType")) {
                        StaticInitializer = StaticInitializer_162_Color,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("A");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("R");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("G");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("B");
                    break;
                case 163/* global::Microsoft.UI.Xaml.Controls.ColorSpectrumComponents */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum")) {
                        StaticInitializer = StaticInitializer_163_ColorSpectrumComponents,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("HueValue", global::Microsoft.UI.Xaml.Controls.ColorSpectrumComponents.HueValue);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("ValueHue", global::Microsoft.UI.Xaml.Controls.ColorSpectrumComponents.ValueHue);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("HueSaturation", global::Microsoft.UI.Xaml.Controls.ColorSpectrumComponents.HueSaturation);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("SaturationHue", global::Microsoft.UI.Xaml.Controls.ColorSpectrumComponents.SaturationHue);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("SaturationValue", global::Microsoft.UI.Xaml.Controls.ColorSpectrumComponents.SaturationValue);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("ValueSaturation", global::Microsoft.UI.Xaml.Controls.ColorSpectrumComponents.ValueSaturation);
                    break;
                case 164/* global::Microsoft.UI.Xaml.Controls.ColorSpectrumShape */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum")) {
                        StaticInitializer = StaticInitializer_164_ColorSpectrumShape,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Box", global::Microsoft.UI.Xaml.Controls.ColorSpectrumShape.Box);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Ring", global::Microsoft.UI.Xaml.Controls.ColorSpectrumShape.Ring);
                    break;
                case 165/* global::System.Nullable<Windows.UI.Color> */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType")) {
                        StaticInitializer = StaticInitializer_165_Nullable,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetBoxedType(GetXamlTypeByName("Windows.UI.Color"));
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).BoxInstance = ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).BoxType<global::Windows.UI.Color>;
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 166/* <SlidesColorChoice */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_166_SlidesColorChoice,
                        StaticInitializer = StaticInitializer_166_SlidesColorChoice,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Value");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 167/* ColorValue */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object")) {
                        StaticInitializer = StaticInitializer_167_ColorValue,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 168/* <SlidesFormatInspector */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_168_SlidesFormatInspector,
                        StaticInitializer = StaticInitializer_168_SlidesFormatInspector,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Renderer");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("BuildsContent");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 169/* <SlidesOutlineView */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_169_SlidesOutlineView,
                        StaticInitializer = StaticInitializer_169_SlidesOutlineView,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 170/* <SlidesEditorPage */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_170_SlidesEditorPage,
                        StaticInitializer = StaticInitializer_170_SlidesEditorPage,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MinimumWidth");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("BackRequested");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PaneAllSlides");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PaneTalkAndSlides");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PaneOutline");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PaneShare");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Renderer");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 171/* global::System.Func */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.MulticastDelegate")) {
                        StaticInitializer = StaticInitializer_171_Func,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;
                case 172/* global::RALVALIA.Presentation.Slides.Services.SlidesShellPane */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum")) {
                        StaticInitializer = StaticInitializer_172_SlidesShellPane,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("AllSlides", global::RALVALIA.Presentation.Slides.Services.SlidesShellPane.AllSlides);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("TalkAndSlides", global::RALVALIA.Presentation.Slides.Services.SlidesShellPane.TalkAndSlides);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Outline", global::RALVALIA.Presentation.Slides.Services.SlidesShellPane.Outline);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("PasteTalk", global::RALVALIA.Presentation.Slides.Services.SlidesShellPane.PasteTalk);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Format", global::RALVALIA.Presentation.Slides.Services.SlidesShellPane.Format);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Share", global::RALVALIA.Presentation.Slides.Services.SlidesShellPane.Share);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Design", global::RALVALIA.Presentation.Slides.Services.SlidesShellPane.Design);
                    break;

                case 173/* <SlidesEquationInspector */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_173_SlidesEquationInspector,
                        StaticInitializer = StaticInitializer_173_SlidesEquationInspector,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 174/* <InspectorPane */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_174_InspectorPane,
                        StaticInitializer = StaticInitializer_174_InspectorPane,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SupplementalOnly");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SupplementalTab");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SupplementalPart");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ShowDetails");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("BuildsContent");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 175/* global::RALVALIA.Presentation.Slides.SlidesInspectorTab */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum")) {
                        StaticInitializer = StaticInitializer_175_SlidesInspectorTab,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Slide", global::RALVALIA.Presentation.Slides.SlidesInspectorTab.Slide);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Element", global::RALVALIA.Presentation.Slides.SlidesInspectorTab.Element);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Builds", global::RALVALIA.Presentation.Slides.SlidesInspectorTab.Builds);
                    break;
                case 176/* global::RALVALIA.App.Slides.Inspector.InspectorPart */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum")) {
                        StaticInitializer = StaticInitializer_176_InspectorPart,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("All", global::RALVALIA.App.Slides.Inspector.InspectorPart.All);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Text", global::RALVALIA.App.Slides.Inspector.InspectorPart.Text);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Arrange", global::RALVALIA.App.Slides.Inspector.InspectorPart.Arrange);
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 177/* <SlidesTableInspector */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_177_SlidesTableInspector,
                        StaticInitializer = StaticInitializer_177_SlidesTableInspector,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ShowDetails");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Editor");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 178/* SlidesEditorViewModel */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject")) {
                        StaticInitializer = StaticInitializer_178_SlidesEditorViewModel,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 179/* <SlidesSlideAppearanceInspector */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_179_SlidesSlideAppearanceInspector,
                        StaticInitializer = StaticInitializer_179_SlidesSlideAppearanceInspector,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 180/* <DropDownButton */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Button")) {
                        Activator = Activate_180_DropDownButton,
                        StaticInitializer = StaticInitializer_180_DropDownButton,
                    };
                    break;

                case 181/* <TalkPane */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_181_TalkPane,
                        StaticInitializer = StaticInitializer_181_TalkPane,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 182/* <TalkHealthDialog */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog")) {
                        Activator = Activate_182_TalkHealthDialog,
                        StaticInitializer = StaticInitializer_182_TalkHealthDialog,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Renderer");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 183:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    break;

                case 184/* <SlidesRecentPreview */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_184_SlidesRecentPreview,
                        StaticInitializer = StaticInitializer_184_SlidesRecentPreview,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Item");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;
                case 185/* RecentDeckItem */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object")) {
                        StaticInitializer = StaticInitializer_185_RecentDeckItem,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 186/* <RadioButtons */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control")) {
                        Activator = Activate_186_RadioButtons,
                        StaticInitializer = StaticInitializer_186_RadioButtons,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetContentPropertyName("Microsoft.UI.Xaml.Controls.RadioButtons.Items");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Items");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Header");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MaxColumns");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectedIndex");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HeaderTemplate");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ItemTemplate");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ItemsSource");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectedItem");
                    break;

                case 187/* <SlidesHomePage */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_187_SlidesHomePage,
                        StaticInitializer = StaticInitializer_187_SlidesHomePage,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Renderer");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 188/* <SlidesVisibilityConverter */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object")) {
                        Activator = Activate_188_SlidesVisibilityConverter,
                        StaticInitializer = StaticInitializer_188_SlidesVisibilityConverter,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 189/* <SmartSlidesFallbackNotice */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        StaticInitializer = StaticInitializer_189_SmartSlidesFallbackNotice,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 190/* <DesignChooserDialog */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog")) {
                        Activator = Activate_190_DesignChooserDialog,
                        StaticInitializer = StaticInitializer_190_DesignChooserDialog,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Renderer");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 191/* <SlidesInverseBooleanConverter */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object")) {
                        Activator = Activate_191_SlidesInverseBooleanConverter,
                        StaticInitializer = StaticInitializer_191_SlidesInverseBooleanConverter,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 192/* <LookPickerDialog */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog")) {
                        Activator = Activate_192_LookPickerDialog,
                        StaticInitializer = StaticInitializer_192_LookPickerDialog,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Renderer");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ChoseAnotherDesign");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 193/* <MakingSlidesPage */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_193_MakingSlidesPage,
                        StaticInitializer = StaticInitializer_193_MakingSlidesPage,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Renderer");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 194/* <PromptPreviewDialog */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog")) {
                        Activator = Activate_194_PromptPreviewDialog,
                        StaticInitializer = StaticInitializer_194_PromptPreviewDialog,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 195/* <PromptReviewDialog */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog")) {
                        Activator = Activate_195_PromptReviewDialog,
                        StaticInitializer = StaticInitializer_195_PromptReviewDialog,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 196/* <QuickDeckPanel */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        Activator = Activate_196_QuickDeckPanel,
                        StaticInitializer = StaticInitializer_196_QuickDeckPanel,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Renderer");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectedLookId");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsBusy");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 197/* <ImportReviewDialog */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog")) {
                        Activator = Activate_197_ImportReviewDialog,
                        StaticInitializer = StaticInitializer_197_ImportReviewDialog,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Renderer");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 198/* <ShareRecordPanel */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        StaticInitializer = StaticInitializer_198_ShareRecordPanel,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 199/* <SlidesLiveEditorOptions */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        StaticInitializer = StaticInitializer_199_SlidesLiveEditorOptions,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 200/* <SlidesLiveTimingPanel */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        StaticInitializer = StaticInitializer_200_SlidesLiveTimingPanel,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 201/* <SlidesStoryView */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl")) {
                        StaticInitializer = StaticInitializer_201_SlidesStoryView,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    break;

                case 202/* byte */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType")) {
                        StaticInitializer = StaticInitializer_202_Byte,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;

                case 203/* <TreeViewNode */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject")) {
                        Activator = Activate_203_TreeViewNode,
                        StaticInitializer = StaticInitializer_203_TreeViewNode,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Children");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Content");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Depth");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HasChildren");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HasUnrealizedChildren");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsExpanded");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Parent");
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsBindable();
                    break;
                case 204/* global::System.Collections.Generic.IList */:
                    xamlType = new global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType(this, typeName, userType, null) {
                        StaticInitializer = StaticInitializer_204_IList,
                        CollectionAdd     = VectorAdd_204_IList,
                    };
                    ((global::RALVALIA.App.RALVALIA_App_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    break;
            }
            return xamlType;
        }
    }
}

#pragma warning restore 1591
