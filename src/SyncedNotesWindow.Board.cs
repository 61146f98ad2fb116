/*
 * Shows the synced notes as a board inside a window: the constructor builds an overlay of
 * wallpaper, header, scrolling board and composer and wires the timers and events. A three-second
 * timer and the refresh button call Refresh, which may exchange with the account, tidies the
 * trash, reloads records, projects and pins into shared fields, then asks RenderWhenSettled to
 * redraw. While the board is scrolling the redraw is put off through a 120 ms timer. Render builds
 * a signature of everything visible and rebuilds the pinned, agenda, project and loose-note
 * sections only when that signature changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using DataFormats = System.Windows.DataFormats;
using Clipboard = System.Windows.Clipboard;
using DataObject = System.Windows.DataObject;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

sealed partial class SyncedNotesWindow:Window
{
Border TrashCard(Panel body)
{
// A rounded card drawn with the theme's paper and rule brushes; the 8-unit bottom margin spaces
// stacked cards.
return new(){Child=body,CornerRadius=new(15),BorderThickness=new(1),Padding=new(12),Margin=new(0,0,0,8),
Background=(Brush)Resources[PaperKey],
BorderBrush=(Brush)Resources[RuleKey]};
}
void StyleTrashAction(Button action,bool restore)
{
StyleSettingsAction(action);
action.FontSize=12;action.MinHeight=28;action.Padding=new(9,4,9,4);action.Margin=new(0,2,5,2);
action.Background=Brushes.Transparent;
// Non-restore actions get a warning tint chosen for the dark or light theme; high-contrast mode
// keeps the system foreground.
if(!restore&&!SystemParameters.HighContrast)action.Foreground=Tint(dark?0xFAC3C7u:0x803745u);
}
/// <summary>
/// Starts at MinValue so the first Refresh exchanges with the account at once.
/// </summary>
DateTime nextAccountSync=DateTime.MinValue;
/// <summary>
/// The composer grows with its text from 46 to 140 units high, then scrolls.
/// </summary>
readonly TextBox composer=new() {AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MaxLength=32000,MinHeight=46,MaxHeight=140,
VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Padding=new(8,5,8,5)};
readonly TextBlock liveLabel=new();
readonly Ellipse liveDot=new() {Width=7,Height=7,Margin=new(0,0,6,0)};
IndexNotesSync.ViewSettings viewSettings=new();
// The live settings value that ApplyViewSettings last read, so Refresh can see a change made elsewhere.
string appliedSettings;
readonly Image wallpaperLayer=new(){Stretch=Stretch.UniformToFill,ClipToBounds=true,IsHitTestVisible=false};
readonly StackPanel notes=new(),fixedCards=new();
readonly TextBlock status=new() {Margin=new(0,6,0,10),TextWrapping=TextWrapping.Wrap};
readonly Button newProject=new() {Content="Nieuw project",Padding=new(12,6,12,6),Margin=new(8,0,0,0)};
readonly DispatcherTimer timer=new() {Interval=TimeSpan.FromSeconds(3)};
readonly TextBox search=new() {MinHeight=34,Padding=new(8,5,8,5)};
readonly Dictionary<string,BitmapSource> thumbnails=new();
readonly Dictionary<string,Task<BitmapSource>> pendingThumbnails=new();
/// <summary>
/// Two permits, so at most two holders of this semaphore at a time.
/// </summary>
readonly SemaphoreSlim thumbnailWorkers=new(2);
readonly DispatcherTimer deferredRender=new() {Interval=TimeSpan.FromMilliseconds(120)};
readonly HashSet<string> selectedCards=new();
List<IndexNotesSync.Record> records=new();
IndexNotesSync.ProjectBoard projects=new();
HashSet<string> pinned=new();
/// <summary>
/// The signature of the last rebuilt board; Render compares against it to skip redundant rebuilds.
/// </summary>
string[] shown=Array.Empty<string>();
internal SyncedNotesWindow()
{
Title="NotesInbox Accounts";Icon=NotesInboxIcons.Get(0);Width=760;Height=720;MinWidth=410;MinHeight=350;
WindowStartupLocation=WindowStartupLocation.CenterOwner;
Background=new SolidColorBrush(Color.FromRgb(242,245,255));
var overlay=new Grid();overlay.Children.Add(wallpaperLayer);
var screen=new DockPanel() {Margin=new(22)};
var refresh=new Button() {Content="Verversen",Padding=new(12,6,12,6)};
// Replaces the margin of 22 set above.
screen.Margin=new(10,16,9,0);screen.VerticalAlignment=VerticalAlignment.Top;screen.LastChildFill=false;screen.Background=Brushes.Transparent;
var searchRule=AddAndroidHeader(screen,refresh);
// The status line is docked at the top, just above the search rule.
DockPanel.SetDock(status,Dock.Top);screen.Children.Insert(screen.Children.IndexOf(searchRule),status);
// Collapses the status line whenever its text is empty, so Refresh hides it by setting "".
var hiddenStatus=new Style(typeof(TextBlock));var noStatus=new Trigger() {Property=TextBlock.TextProperty,Value=""};noStatus.Setters.Add(new Setter(VisibilityProperty,Visibility.Collapsed));hiddenStatus.Triggers.Add(noStatus);status.Style=hiddenStatus;
composer.PreviewKeyDown+=async(_,e)=>
{
// Marking the key handled keeps Enter from inserting a newline; held-down repeats are ignored so
// one press saves once.
if(!SendsComposerNote(e.Key,Keyboard.Modifiers))return;e.Handled=true;
if(!e.IsRepeat)await SaveComposer();
};
var board=new StackPanel() {Margin=new(0,3,0,0)};
board.Children.Add(fixedCards);board.Children.Add(notes);
var scroll=new NotesScrollView(board);boardScroll=scroll;scroll.UseSlimScrollBar(MutedKey,AccentKey);
var input=AndroidComposer();
var writingArea=new Grid {Margin=new(screen.Margin.Left,0,screen.Margin.Right,0)};
var headerVeil=new Border {IsHitTestVisible=false,VerticalAlignment=VerticalAlignment.Top};
headerVeil.SetResourceReference(Border.BackgroundProperty,HeaderVeilKey);
writingArea.Children.Add(scroll);writingArea.Children.Add(input);
// Bottom padding lets the last cards scroll clear of the composer overlay: a 200-unit composer
// gives 216, and a 100-unit one gives the 174 minimum.
input.SizeChanged+=(_,e)=>scroll.Padding=new(0,0,0,Math.Max(174,e.NewSize.Height+16));
screen.SizeChanged+=(_,_)=>scroll.Padding=new(0,0,0,Math.Max(174,input.ActualHeight+16));
searchRule.SizeChanged+=(_,_)=>
{
// Distance from the top of the writing area to the search rule, less 5, clamped at zero.
double top=Math.Max(0,searchRule.TranslatePoint(new(0,0),writingArea).Y-5);
headerVeil.Height=top+(AndroidMaterial.Spacing.SearchBottom*2)+AndroidMaterial.Spacing.Control+AndroidMaterial.Metric.TopBar;
headerVeil.Margin=new(0,0,0,Math.Max(0,writingArea.ActualHeight-(top+headerVeil.Height)));
};
// First-load estimate, scaling the writing area's height by the header size over the rule's bottom
// edge; the max with 1 avoids dividing by zero.
writingArea.Loaded+=(_,_)=>headerVeil.Height=writingArea.ActualHeight*(AndroidMaterial.Spacing.SearchBottom*2+AndroidMaterial.Spacing.Control+AndroidMaterial.Metric.TopBar)/
Math.Max(1,searchRule.TranslatePoint(new(0,0),writingArea).Y+searchRule.ActualHeight);
// HeaderOverlayLayout is hooked after the handlers above, so its values are the ones that stand.
var layout=new HeaderOverlayLayout {searchRule=searchRule,writingArea=writingArea,screen=screen,headerVeil=headerVeil,input=input,scroll=scroll,board=board};
foreach(var part in new FrameworkElement[] {writingArea,screen,input}) {part.Loaded+=layout.OnLoaded;part.SizeChanged+=layout.OnSizeChanged;}
overlay.Children.Add(writingArea);overlay.Children.Add(headerVeil);overlay.Children.Add(screen);Content=overlay;
search.TextChanged+=(_,_)=>Render();timer.Tick+=async(_,_)=>await Refresh();
// View settings are applied before the first Refresh, so the trash maintenance there uses the
// loaded hours.
Loaded+=async(_,_)=> {ApplyViewSettings();timer.Start();await Refresh();};Activated+=CheckAccountWelcome;
deferredRender.Tick+=(_,_)=>RenderWhenSettled();
Closed+=(_,_)=>{timer.Stop();deferredRender.Stop();};refresh.Click+=async(_,_)=>await Refresh();newProject.Click+=async(_,_)=>await AddProject();
}
/// <summary>
/// Enter or Ctrl+Enter sends; Alt+Enter or Shift+Enter do not, leaving those keys to the text box.
/// </summary>
static bool SendsComposerNote(Key key,ModifierKeys modifiers)=>key==Key.Return&&(modifiers&(ModifierKeys.Alt|ModifierKeys.Shift))==0;
async Task Refresh()
{
// The busy flag stops the timer and the button from running two refreshes at once.
if(busy)return;busy=true;newProject.IsEnabled=IndexNotesSync.CanEdit;
try
{
string warning="";
if(NotesAccountSync.Configured&&DateTime.UtcNow>=nextAccountSync)
{
// The next time is set before awaiting, so a failed exchange also waits ten seconds before
// retrying.
nextAccountSync=DateTime.UtcNow.AddSeconds(10);
try{await NotesAccountSync.Exchange();}
catch(Exception ex){warning=AccountError(ex);}
}
// Reapplies view settings when the stored value differs from the one last applied.
if(IndexNotesSync.LiveValue("settings")!=appliedSettings)ApplyViewSettings();
// Trash maintenance is skipped when the account exchange already produced a warning.
if(warning.Length==0)try{await Task.Run(()=>IndexNotesSync.MaintainTrash(viewSettings.Hours));}
catch{if(warning.Length==0)warning="De prullenbak kon niet worden bijgewerkt.";}
// A failure here falls through to the outer catch; a failed project read instead keeps the
// previous projects and only sets a warning.
records=await Task.Run(IndexNotesSync.ReadRecords);
try{projects=await Task.Run(IndexNotesSync.ReadProjects);}
catch{warning="De projectindeling kon niet worden gelezen.";}
pinned=IndexNotesSync.ReadPins();
UpdateLiveLabel(warning.Length==0);
status.Text=warning.Length>0?warning:records.Count==0?"Schrijf je eerste notitie.":"";RenderWhenSettled();
}
catch{status.Text="De versleutelde notities konden niet worden gelezen.";UpdateLiveLabel(false);}
finally{busy=false;}
}
void RenderWhenSettled()
{
// While scrolling, the deferred timer keeps rechecking every 120 ms until scrolling stops.
if(boardScroll?.IsScrolling??false){if(!deferredRender.IsEnabled)deferredRender.Start();return;}
deferredRender.Stop();Render();
}
void Render()
{
// No rebuild during a card drag, which would remove the card being dragged.
if(draggingCard)return;
string query=search.Text.Trim();
// An empty query matches every note; pinned notes sort first.
var visible=records.Where(note=>note.Text.IndexOf(query,StringComparison.CurrentCultureIgnoreCase)>=0).OrderByDescending(note=>pinned.Contains(note.Note));
var order=IndexNotesSync.ReadAndroidOrder();
// Notes missing from the Android order get -1, so they come before ordered ones; ties go to the
// newest creation time.
var ordered=visible.ThenBy(note=>order.TryGetValue(note.Note,out var index)?index:-1).ThenByDescending(note=>note.Created).ToList();
// Projects with a null value are left out; a duplicate Id would make ToDictionary throw.
var active=projects.Projects.Where(project=>project.Value!=null).ToDictionary(project=>project.Id);
var membership=projects.Members.Where(member=>member.Value!=null&&active.ContainsKey(member.Value)).ToDictionary(member=>member.Id,member=>member.Value);
var currentNotes=records.ToDictionary(note=>note.Note);
var horizon=DateTime.Today.AddDays(3);
var entries=IndexNotesSync.ReadAgenda().Select(item=>
{
// An agenda item whose note no longer exists is still shown, using the text stored with the agenda
// rule.
var note=currentNotes.TryGetValue(item.Key,out var current)?current:new(){Note=item.Key,Text=item.Value.Text};
return(Note:note,Rule:item.Value,Date:NextAgendaDate(item.Key,item.Value));
}).Where(item=>item.Date<=horizon&&item.Note.Text.IndexOf(query,StringComparison.CurrentCultureIgnoreCase)>=0)
.OrderBy(item=>item.Date).ToArray();
// The signature covers everything that changes the board: each note's change stamp, pin state and
// project and completion, each agenda entry's date, interval and text, and each project's name.
if(completedTasks==null)completedTasks=IndexNotesSync.ReadCompletedTasks();
var signature=ordered.Select(note=>note.Note+":"+note.Change+":"+pinned.Contains(note.Note)+":"+completedTasks.ContainsKey(note.Note)+":"+
(membership.TryGetValue(note.Note,out var projectId)?projectId:""))
.Concat(entries.Select(item=>item.Note.Note+":"+item.Date.ToString("yyyy-MM-dd")+":"+item.Rule.Interval+":"+item.Note.Text))
.Concat(active.Values.Select(project=>project.Id+":"+project.Value)).ToArray();
// Skips the rebuild only when nothing changed and something is already shown; an empty board with
// no query always rebuilds so the empty state appears.
if(shown.SequenceEqual(signature)&&(notes.Children.Count>0||fixedCards.Children.Count>0)&&(signature.Length!=0||query.Length>0))return;
shown=signature; notes.Children.Clear(); fixedCards.Children.Clear();
// Pinned notes are drawn in the to-do area, then removed from the list below so they are not drawn
// twice.
RenderTodo(ordered.Where(note=>pinned.Contains(note.Note)).ToList(),membership,active);
RenderAgenda(entries);
if(ordered.Count==0&&fixedCards.Children.Count==0&&query.Length>0)notes.Children.Add(new TextBlock() {Text="Geen notities gevonden."});
ordered.RemoveAll(note=>pinned.Contains(note.Note));
if(records.Count==0&&query.Length==0&&active.Count==0)
{
var empty=new StackPanel() {Margin=new(14,28,14,28)};
empty.Children.Add(new Image() {Source=Icon,Width=42,Height=42,HorizontalAlignment=HorizontalAlignment.Left});
empty.Children.Add(new TextBlock() {Text="Nog geen notities",FontSize=24,FontWeight=FontWeights.SemiBold,Margin=new(0,12,0,4)});
var emptyText=new TextBlock() {Text="Schrijf een notitie, spreek iets in of voeg een foto toe.",FontSize=14,TextWrapping=TextWrapping.Wrap};
emptyText.SetResourceReference(TextBlock.ForegroundProperty,MutedKey);empty.Children.Add(emptyText);
notes.Children.Add(empty);
}
// Indexing the lookup with a project that has no notes yields an empty sequence.
var groups=ordered.Where(note=>membership.ContainsKey(note.Note)).ToLookup(note=>membership[note.Note]);
foreach(var project in active.Values.OrderBy(ProjectName,StringComparer.CurrentCultureIgnoreCase))
if(query.Length==0||groups.Contains(project.Id)||ProjectName(project).IndexOf(query,StringComparison.CurrentCultureIgnoreCase)>=0)
{
var cards=new WrapPanel();
foreach(var note in groups[project.Id])cards.Children.Add(note.Image?PhotoCard(note,pinned.Contains(note.Note),true):TextCard(note,true));
if(cards.Children.Count==0)cards.Children.Add(new TextBlock() {Text="Sleep wolkjes hierheen",Foreground=new SolidColorBrush(Color.FromRgb(65,84,96)),Margin=new(0,2,0,4)});
notes.Children.Add(Section(ProjectName(project),project.Id,cards));
}
var loose=new StackPanel();
RenderLoose(loose,ordered.Where(note=>!membership.ContainsKey(note.Note)));
if(active.Count>0)
{
// During a search with no loose matches the "no project" section is left out entirely.
if(query.Length>0&&loose.Children.Count==0)return;
notes.Children.Add(Section("Zonder project",null,loose));
}
else if(loose.Children.Count>0)notes.Children.Add(loose);
}
/// <summary>
/// Blank or whitespace names fall back to "Project".
/// </summary>
static string ProjectName(IndexNotesSync.ProjectEntry project)=>
string.IsNullOrWhiteSpace(project.Value)?"Project":project.Value;
void RenderLoose(StackPanel area,IEnumerable<IndexNotesSync.Record> matches)
{
// Notes are grouped by local creation day, with Created of 0 meaning unknown; groups keep the
// order of their first note.
foreach(var day in matches.GroupBy(note=>note.Created==0?"Datum onbekend":DateTimeOffset.FromUnixTimeMilliseconds(note.Created).LocalDateTime.ToString("d MMMM yyyy")))
{
var dayPanel=new StackPanel();
var dateText=new TextBlock() {Text=day.Key,FontSize=13,FontWeight=FontWeights.SemiBold,Margin=new(1,0,0,8)};
dateText.SetResourceReference(TextBlock.ForegroundProperty,MutedKey);dayPanel.Children.Add(dateText);
// Pinned notes were removed earlier, so loose photo cards are always drawn unpinned.
var cards=new WrapPanel();foreach(var note in day)cards.Children.Add(note.Image?PhotoCard(note,false,false):TextCard(note,false));
dayPanel.Children.Add(cards);area.Children.Add(GroupFrame(dayPanel,false));
}
}
UIElement TextCard(IndexNotesSync.Record note,bool inProject)=>AndroidTextCard(note,inProject);
}
