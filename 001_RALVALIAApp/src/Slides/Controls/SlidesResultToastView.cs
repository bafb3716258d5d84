/*
 * Builds a result toast card in code: a picture or file tag with an optional status badge, a title
 * with notes, action buttons beside or below the text, and an optional dismiss button. Pointer
 * hover and keyboard focus on the card are tracked in two flags and combined into one value passed
 * to the hold callback. The value is true whenever either flag is set. When the control loads, it
 * can raise one screen-reader notification with the title. Every color comes from the record
 * resource file, using the theme dictionary picked by the high-contrast setting read at
 * construction.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RALVALIA.Presentation.Slides;
namespace RALVALIA.App.Slides.Controls;
sealed class SlidesResultToastView:UserControl
{
public const double ButtonHeight=28.0;
public const double PictureWidth=64.0;
public const double PictureHeight=36.0;
readonly ResultToast _toast;
readonly Action<bool> _hold;
readonly bool _announce;
// Mouse, focus, and keyboard users stay equally safe.
bool _pointerOver;
bool _focusWithin;
/// <summary>
/// Brush reads either the Default or the HighContrast theme dictionary of this file.
/// </summary>
readonly ResourceDictionary _resources=new(){Source=new Uri("ms-appx:///Slides/Record/RecordResources.xaml")};
/// <summary>
/// This is read once, so brushes and button styles follow the setting as it was when the toast was
/// built.
/// </summary>
readonly bool _highContrast=new Windows.UI.ViewManagement.AccessibilitySettings().HighContrast;
public SlidesResultToastView(ResultToast toast,UIElement? picture,ResultToastBadge badge,Action<bool> hold,Action? dismiss,string probe,bool announce)
{
ArgumentNullException.ThrowIfNull(toast);
_toast=toast;_hold=hold;_announce=announce;
RequestedTheme=ElementTheme.Dark;IsTabStop=false;
// The columns hold the picture, the text (star width), the side actions and the dismiss button.
// Unused Auto columns collapse to zero width.
var grid=new Grid{ColumnSpacing=12};
grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
var thumbnail=BuildPicture(picture,badge);grid.Children.Add(thumbnail);
var text=new StackPanel{Spacing=2,VerticalAlignment=VerticalAlignment.Center};
var title=new TextBlock{Text=toast.Title,FontSize=13,FontWeight=FontWeights.SemiBold,Foreground=Brush("Text"),TextWrapping=TextWrapping.Wrap,MaxLines=2};
// The spoken value is attached as help text only when it is non-empty.
if(toast.SpokenValue.Length>0)AutomationProperties.SetHelpText(title,toast.SpokenValue);
text.Children.Add(title);
foreach(var note in toast.Notes)text.Children.Add(new TextBlock{Text=note,FontSize=12,Foreground=Brush("Secondary"),TextWrapping=TextWrapping.Wrap});
Grid.SetColumn(text,1);grid.Children.Add(text);
var actions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8,VerticalAlignment=VerticalAlignment.Center};
foreach(var action in toast.Actions)actions.Children.Add(MakeButton(action));
// With ActionsBelow, the buttons go inside the text stack under the notes, with an 8-pixel gap.
// Otherwise they take column 2.
if(toast.ActionsBelow)
{
actions.Margin=new Thickness(0,8,0,0);text.Children.Add(actions);
}
else
{
Grid.SetColumn(actions,2);grid.Children.Add(actions);
}
// The toast must allow dismissal and a callback must be supplied. Without either, no button is
// created.
if(toast.CanDismiss&&dismiss!=null)
{
var button=new Button
{
Content=new FontIcon{Glyph="\uE8BB",FontSize=10},Width=24,Height=ButtonHeight,MinWidth=0,MinHeight=0,
Padding=new Thickness(0),Background=new SolidColorBrush(Colors.Transparent),BorderThickness=new Thickness(0),
VerticalAlignment=VerticalAlignment.Center
};
// The automation id is derived from the probe. For example, the probe "Toast" gives "Toast:
// Dismiss".
AutomationProperties.SetName(button,"Dismiss");AutomationProperties.SetAutomationId(button,probe+": Dismiss");
ToolTipService.SetToolTip(button,"Dismiss");button.Click+=(_,_)=>dismiss();
Grid.SetColumn(button,3);grid.Children.Add(button);
}
var card=new Border
{
Background=Brush("Card"),BorderBrush=Brush("Edge"),BorderThickness=new Thickness(1),
CornerRadius=new CornerRadius(12),Padding=new Thickness(10),MaxWidth=560,Child=grid
};
Content=card;
AutomationProperties.SetName(this,toast.Title);
AutomationProperties.SetAutomationId(this,probe);
// The toast is announced only when it opens.
AutomationProperties.SetLiveSetting(this,AutomationLiveSetting.Polite);
// If the pointer leaves while a button still has focus, Held still reports true because
// _focusWithin is set.
card.PointerEntered+=(_,_)=>{_pointerOver=true;Held();};
card.PointerExited+=(_,_)=>{_pointerOver=false;Held();};
card.GotFocus+=(_,_)=>{_focusWithin=true;Held();};
card.LostFocus+=(_,_)=>{_focusWithin=false;Held();};
Loaded+=(_,_)=>Announce();
}
/// <summary>
/// Passes true while the pointer is over the card or focus is inside it.
/// </summary>
void Held()=>_hold?.Invoke(_pointerOver||_focusWithin);
// Speak the title once.
void Announce()
{
if(!_announce)return;
// Loaded means the peer exists, but the lookup is still the safe form.
var peer=FrameworkElementAutomationPeer.FromElement(this)??
FrameworkElementAutomationPeer.CreatePeerForElement(this);
// ImportantMostRecent asks screen readers to replace any pending notification that has the same
// activity id.
peer?.RaiseNotificationEvent(
AutomationNotificationKind.ActionCompleted,
AutomationNotificationProcessing.ImportantMostRecent,
_toast.Title,"RalvaliaResult");
}
Grid BuildPicture(UIElement? picture,ResultToastBadge badge)
{
var frame=new Border
{
Width=PictureWidth,Height=PictureHeight,CornerRadius=new CornerRadius(4),
BorderBrush=Brush("Edge"),BorderThickness=new Thickness(1),Background=Brush("Tile")
};
// A supplied picture wins over the file tag. With neither, the frame stays an empty tile.
if(picture!=null)frame.Child=picture;
else if(_toast.FileTag.Length>0)
frame.Child=new TextBlock
{
Text=_toast.FileTag,FontSize=12,FontWeight=FontWeights.SemiBold,
Foreground=Brush("Secondary"),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center
};
// The badge sits partly outside the picture frame and has its ring against the card.
var area=new Grid{Width=PictureWidth,Height=PictureHeight,VerticalAlignment=VerticalAlignment.Center,Children={frame}};
switch(badge)
{
case ResultToastBadge.Done:
// The 16-pixel circle overhangs the bottom-right corner by 5 pixels. Its 2-pixel border uses the
// card color.
area.Children.Add(new Border
{
Width=16,Height=16,CornerRadius=new CornerRadius(8),
Background=Brush("Green"),BorderBrush=Brush("Card"),BorderThickness=new Thickness(2),
HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Bottom,
Margin=new Thickness(0,0,-5,-5),Child=new FontIcon{Glyph="\uE73E",FontSize=8,FontWeight=FontWeights.Bold,Foreground=Brush("OnGreen")}
});
break;
// The scrim and spinning ring cover the whole frame area on top of the picture.
case ResultToastBadge.Working:
// The scrim keeps the white ring visible on every picture.
area.Children.Add(new Border
{
Background=Brush("ConfirmScrim"),CornerRadius=new CornerRadius(4),
Child=new ProgressRing{Width=20,Height=20,IsActive=true,Foreground=Brush("White")}
});
break;
}
// Neither the badge nor the decorative picture is an extra screen-
// reader stop, light or high contrast.
AutomationProperties.SetAccessibilityView(area,AccessibilityView.Raw);
return area;
}
Button MakeButton(ResultToastAction action)
{
var button=new Button
{
Content=action.Label,Height=ButtonHeight,MinHeight=ButtonHeight,MinWidth=0,
Padding=new Thickness(14,0,14,0),CornerRadius=new CornerRadius(9),
FontSize=13,FontWeight=FontWeights.SemiBold
};
AutomationProperties.SetName(button,action.Label);
AutomationProperties.SetAutomationId(button,action.AutomationId);
Look(button,action.IsPrimary);
button.Click+=(_,_)=>action.Invoke();
return button;
}
// High contrast keeps the system look; otherwise the brushes come from the record resources.
void Look(Button button,bool primary)
{
// In high contrast, only primary buttons get AccentButtonStyle, and only if the app resources
// define it as a Style. Other buttons keep the default style.
if(_highContrast)
{
if(primary&&
Application.Current.Resources.TryGetValue("AccentButtonStyle",out var s)&&
s is Style style)button.Style=style;
return;
}
var fill=Brush(primary?"Primary":"ButtonFill");
var hover=Brush(primary?"PrimaryHover":"ButtonFillHover");
var press=Brush(primary?"PrimaryPressed":"ButtonFillPressed");
var ink=Brush(primary?"OnPrimary":"Text");
var none=new SolidColorBrush(Colors.Transparent);
// These keys override the button's lightweight styling in its own resources. The disabled state
// reuses the normal fill and ink, and every border is transparent.
var map=button.Resources;
map["ButtonBackground"]=fill;map["ButtonBackgroundPointerOver"]=hover;
map["ButtonBackgroundPressed"]=press;map["ButtonBackgroundDisabled"]=fill;
map["ButtonForeground"]=ink;map["ButtonForegroundPointerOver"]=ink;
map["ButtonForegroundPressed"]=ink;map["ButtonForegroundDisabled"]=ink;
map["ButtonBorderBrush"]=none;map["ButtonBorderBrushPointerOver"]=none;
map["ButtonBorderBrushPressed"]=none;map["ButtonBorderBrushDisabled"]=none;
}
SolidColorBrush Brush(string name)
{
// The key is built from the name. For example, "Text" becomes "RecordTextBrush". The casts throw
// if the theme entry is missing or is not a SolidColorBrush.
var brush=(SolidColorBrush)((ResourceDictionary)_resources.ThemeDictionaries[_highContrast?"HighContrast":"Default"])["Record"+name+"Brush"];
// A new brush with the same color is returned, so each element gets its own instance instead of
// sharing the dictionary's brush.
return new SolidColorBrush(brush.Color);
}
}
