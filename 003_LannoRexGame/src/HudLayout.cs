/*
 * Restructures a UI Toolkit HUD once for each root visual element, then keeps it sized to the
 * screen every frame. Attach copies the panel settings and tags the root with hud-layout-ready so
 * the same root is never rebuilt. It also moves gameplay readings into a right-hand drawer that
 * can be toggled, builds a shot summary overlay, wraps menu sections in titled scroll views and
 * adds tab bars to the course and stats workspaces. LateUpdate mirrors shot readings into the
 * summary and picks a panel scale from the pixel size and text size. Only when the scaled size or
 * the drawer top has moved does it re-apply breakpoint classes, menu heights and tab visibility.
 * _width, _height and _drawerTop hold the last applied layout, and Attach zeroes the size so the
 * next frame always re-applies it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
namespace LannoRex.Game{[RequireComponent(typeof(UIDocument))]public sealed class HudLayout:MonoBehaviour{
/// <summary>
/// _ownedPanel is the copy of the panel settings that this component scales and later destroys.
/// _lookedForApp makes the app search happen at most once, even when it finds nothing.
/// </summary>
UIDocument _document;VisualElement _root;float _width,_height;PanelSettings _ownedPanel;LannoRexApp _app;bool _lookedForApp;
/// <summary>
/// All four are in scaled panel units: LeastHeight limits how far text size may grow the scale,
/// LowHeight and NarrowWidth are breakpoints, and DrawerTopLeast is the drawer's smallest top
/// offset.
/// </summary>
public const float LeastHeight=540,LowHeight=700,NarrowWidth=1150,DrawerTopLeast=90;
VisualElement _drawer,_historyWrapper,_dataWrapper,_holeDetails,_shotSummary,_holeDock,_holePanel;Label _carry,_total,_shotSource;
SummaryTile _carryTile,_totalTile,_offlineTile,_speedTile;SummaryTile[] _summaryTiles;Button _detailsButton;bool _detailsOpen;
/// <summary>
/// Source is the existing HUD label whose text is copied into Value each frame, and Tile is shown
/// or hidden as a whole.
/// </summary>
sealed class SummaryTile{public VisualElement Tile;public Label Caption,Value,Source;}
void OnEnable(){EnsureAttached();}
/// <summary>
/// Public so other code can force the restructuring before the first LateUpdate. It does nothing
/// when no UIDocument is found.
/// </summary>
public void EnsureAttached(){if(_document==null)_document=GetComponent<UIDocument>();if(_document!=null)Attach();}
void LateUpdate()
{
// A replaced root element is restructured afresh. Attach also zeroes the cached size, so the
// layout below is re-applied.
if(!ReferenceEquals(_document.rootVisualElement,_root))Attach();
if(_root==null||_document.panelSettings==null)return;
_balance.Refresh(_root);
// The Details key toggles the drawer only when a drawer was found and gameplay keys are not
// blocked.
if(_drawer!=null&&!GameInput.GameplayKeysBlocked&&GameControls.Pressed(GameAction.Details))SetDetailsOpen(!_detailsOpen);
// A shot counts as present only when the shot-source label's text starts with '#'. The data dock's
// display and the summary's shown class follow this.
bool hasShot=_shotSource!=null&&_shotSource.text.StartsWith("#",StringComparison.Ordinal);
if(_dataWrapper!=null)_dataWrapper.style.display=hasShot?DisplayStyle.Flex:DisplayStyle.None;
// The history wrapper hides while history-rows has no children, and also when that element is
// missing, because a null count compares as false.
if(_historyWrapper!=null)_historyWrapper.style.display=_root.Q("history-rows")?.childCount>0?DisplayStyle.Flex:DisplayStyle.None;
// Hole details follow the hole panel's resolved display. If the hole panel is missing, the
// comparison is false and they stay visible.
if(_holeDetails!=null)_holeDetails.style.display=_root.Q("hole-panel")?.resolvedStyle.display==DisplayStyle.None?DisplayStyle.None:DisplayStyle.Flex;
/* Carry, total, offline and speed are shown in the summary overlay placed
 * before the scorecard. */
if(_shotSummary!=null)RefreshShotSummary(hasShot);
// The pixel size comes from the render texture when the panel draws into one, otherwise from the
// screen.
var panel=_document.panelSettings;int pixelsX=panel.targetTexture!=null?panel.targetTexture.width:Screen.width;int pixelsY=panel.targetTexture!=null?panel.targetTexture.height:Screen.height;
panel.scaleMode=PanelScaleMode.ConstantPixelSize;panel.scale=ScaleFor(pixelsX,pixelsY,TextSizeNow());
// In the example above this gives 960 by 540 panel units.
float width=pixelsX/panel.scale,height=pixelsY/panel.scale;
float drawerTop=DrawerTop();bool drawerMoved=Mathf.Abs(drawerTop-_drawerTop)>=0.5f;
// Size changes under one unit and drawer moves under half a unit skip the rest, so classes and
// styles are rewritten only when the layout changes.
if(Mathf.Abs(width-_width)<1&&Mathf.Abs(height-_height)<1&&!drawerMoved)return;
_width=width;_height=height;_drawerTop=drawerTop;
// The drawer keeps 64 units free below it. For example, height 540 with top 162 gives a max height
// of 314, and the floor of 200 applies once less room remains.
if(_drawer!=null){_drawer.style.top=drawerTop;_drawer.style.maxHeight=Mathf.Max(200,height-drawerTop-64);}
// 1650 units is the compact breakpoint. SelectWorkspaceTab repeats the same test against the
// stored width.
bool compact=width<1650;
// Each breakpoint class is switched on or off every time, so both shrinking and growing update it.
// The thresholds are short under 850, low under 700, narrow under 1150 and shallow under 600
// units.
_root.EnableInClassList("hud--compact",compact);_root.EnableInClassList("hud--short",height<850);
_root.EnableInClassList("hud--low",height<LowHeight);
_root.EnableInClassList("hud--narrow",width<NarrowWidth);
_root.EnableInClassList("hud--shallow",height<600);
/* The menus scroll within the space left beneath them, measured in the
 * panel's scaled units. */
_root.Query<ScrollView>(className:"menu-scroll").ForEach(scroll=>scroll.style.maxHeight=Mathf.Max(150,height-250));
// Tab bars appear only in compact layouts; RefreshTabs applies this.
foreach(var group in _groups)RefreshTabs(group,compact);
}
/// <summary>
/// Both limits are inclusive: 1150 by 700 units qualifies, and 1149 by 700 does not.
/// </summary>
public static bool GuideHasRoom(float width,float height)=>width>=NarrowWidth&&height>=LowHeight;
/* The drawer starts 12 px beneath the hole dock. An inactive dock uses
 * DisplayStyle.None, not visibility: an invisible VisualElement still keeps
 * its layout rectangle. */
float DrawerTop()
{
    // Until the hole dock and hole panel are found, the drawer uses the minimum top of 90.
    if(_holeDock==null||_holePanel==null)return DrawerTopLeast;
    // layout.yMax is NaN before the first layout pass, which also falls back to 90. For example, a
    // dock ending at 150 gives 162, and one ending at 60 still gives 90.
    float holeDockBottom=_holeDock.layout.yMax;
    return !float.IsNaN(holeDockBottom)&&_holeDock.resolvedStyle.display!=DisplayStyle.None
        ?Mathf.Max(DrawerTopLeast,holeDockBottom+12)
        :DrawerTopLeast;
}
/* Fits 1920x1080, floored at 1 and capped at 2; the user's text size can
 * only enlarge that, and only while at least LeastHeight units stay on
 * screen. */
public static float ScaleFor(int pixelsX,int pixelsY,global::LannoRex.Core.TextSize size)=>
Mathf.Max(
Mathf.Clamp(Mathf.Min(pixelsX/1920f,pixelsY/1080f),1,2),
Mathf.Min(Mathf.Clamp(Mathf.Min(pixelsX/1920f,pixelsY/1080f),1,2)*LannoRex.Core.TextSizes.Scale(size),pixelsY/LeastHeight));
global::LannoRex.Core.TextSize TextSizeNow()
{
    // If the app is absent at the first search, the default text size is used for the rest of this
    // component's life.
    if(!_lookedForApp){_lookedForApp=true;_app=FindFirstObjectByType<LannoRexApp>();}
    return _app!=null&&_app.Settings!=null?_app.Settings.textSize:default(global::LannoRex.Core.TextSize);
}
/* The panel settings are copied so this scaling does not change a shared
 * asset. */
void Attach(){_root=_document.rootVisualElement;_width=_height=0;
// A root already tagged hud-layout-ready was restructured earlier, so its elements are not moved
// again. The size is still zeroed so LateUpdate re-applies the layout.
if(_root==null||_root.ClassListContains("hud-layout-ready"))return;
// The copy is made once per component, and OnDestroy destroys only this copy.
if(_document.panelSettings!=null&&_ownedPanel==null){_ownedPanel=Instantiate(_document.panelSettings);_document.panelSettings=_ownedPanel;}
// The root is read again after the panel settings are replaced, so the tag and the restructuring
// go to the element the document holds now.
_root=_document.rootVisualElement;
_root.AddToClassList("hud-layout-ready");
// Tab groups built for an earlier root are dropped so SelectWorkspaceTab cannot find them.
_groups.Clear();
ComposeGameplay();
OrganizeMain();
// Sections missing from the document are skipped. Apart from the four named titles, the title is
// the id trimmed and upper-cased, so menu-players-section becomes PLAYERS.
foreach(string section in new[]{"menu-settings-section","menu-skills-section","menu-shortgame-section","menu-conditions-section","menu-players-section","menu-account-section","menu-help-section","menu-controls-section","menu-welcome-section"})
{
    var sectionElement=_root.Q(section);
    if(sectionElement==null)continue;
    /* Everything but the setting actions scrolls; the actions stay pinned. */
    var children=sectionElement.Children().ToList();
    // Only the last setting-actions child stays outside the scroll; any earlier one scrolls with
    // the rest.
    var actions=children.LastOrDefault(c=>c.ClassListContains("setting-actions"));
    var scroll=new ScrollView(ScrollViewMode.Vertical){name=section+"-scroll",horizontalScrollerVisibility=ScrollerVisibility.Hidden};
    scroll.AddToClassList("menu-scroll");
    foreach(var child in children)if(child!=actions)scroll.Add(child);
    // After the move the section holds at most the actions, so inserting at 0 puts the scroll
    // above them, and the title inserted next goes above both.
    sectionElement.Insert(0,scroll);
    ScrollFade.Attach(scroll,MenuTextures.Surface,8f);
    var title=new Label(section=="menu-skills-section"?"SKILLS GAMES"
        :section=="menu-shortgame-section"?"SHORT GAME"
        :section=="menu-help-section"?"HOW TO PLAY"
        :section=="menu-welcome-section"?"WELCOME TO HOME NINE"
        :section.Replace("menu-","").Replace("-section","").ToUpperInvariant());
    title.AddToClassList("menu-section-title");
    sectionElement.Insert(0,title);
    actions?.AddToClassList("pinned-actions");
}
foreach(string id in new[]{"course-list","course-holes"})
{
    var list=_root.Q<ScrollView>(id);
    // Course lists fade into the course panel colour over 14 units instead of into the menu
    // surface.
    if(list!=null)ScrollFade.Attach(list,CoursePanelColor,14f);
}
// Each tab group is keyed by its container class, which SelectWorkspaceTab takes as the workspace
// name. Page i matches the i-th title.
AddTabs("course-columns",new[]{"course-column--list","course-column--design","course-column--hole"},new[]{"COURSES","COURSE SETUP","HOLE LAYOUT"});
AddTabs("stats-body",new[]{"stats-column--table","stats-column--charts"},new[]{"CLUB TABLE","GAPPING & DISPERSION"});
var holeEditControls=_root.Q("hole-edit-controls");
if(holeEditControls!=null)WrapContents(holeEditControls,"workspace-scroll");
/* A focused field inside a scroll view is scrolled into sight once layout
 * has caught up. */
_root.RegisterCallback<FocusInEvent>(evt=>
{
    var field=evt.target as VisualElement;
    var scroll=field?.GetFirstAncestorOfType<ScrollView>();
    // The scroll runs on a later scheduler tick and is skipped if the field is no longer inside
    // that scroll's content.
    if(scroll!=null)scroll.schedule.Execute(()=>{if(scroll.contentContainer.Contains(field))scroll.ScrollTo(field);});
});
ScreenCurtain.Prepare(_root);
}
/// <summary>
/// Fills the right-dock drawer in this order: status panel, hole details, data dock, then the
/// history card where it stood, with the map dock last. It also builds the shot summary and the
/// Details button. The document is expected to contain right-dock, footer-right, status-panel,
/// history-card and hud-root.
/// </summary>
void ComposeGameplay(){
_root.AddToClassList("hud--course-first");
_drawer=_root.Q("right-dock");
// When the drawer is a ScrollView, its vertical scroller is always shown.
if(_drawer is ScrollView guidanceScroll)guidanceScroll.verticalScrollerVisibility=ScrollerVisibility.AlwaysVisible;
var footerRight=_root.Q<VisualElement>(className:"footer-right");
_detailsButton=new Button(()=>SetDetailsOpen(!_detailsOpen)){name="hud-details",text="DETAILS",focusable=false};
_detailsButton.AddToClassList("chip-button");
footerRight.Insert(0,_detailsButton);
var statusPanel=_root.Q("status-panel");_drawer.Insert(0,statusPanel);
/* Moved rows take their readings along; the now-empty divider above each
 * goes too. */
_holeDetails=new VisualElement();_holeDetails.AddToClassList("drawer-hole-details");
foreach(string id in new[]{"hole-playslike-value","hole-elevation","hole-aim"})
{
    /* Each id names a reading, so its parent row moves rather than the Q
     * result. */
    var movedRow=_root.Q(id)?.parent;
    if(movedRow==null)continue;
    var host=movedRow.parent;int at=host.IndexOf(movedRow);
    if(at>0&&host[at-1].ClassListContains("hole-divider"))host[at-1].RemoveFromHierarchy();
    _holeDetails.Add(movedRow);
}
_drawer.Insert(1,_holeDetails);
// Note rows are appended beside the distance and lie readings, and the climb arrow starts hidden.
_root.Q("hole-distance")?.parent?.Add(NoteRow("hole-distance-note","hole-distance-plays","hole-distance-climb-arrow","hole-distance-climb"));
_root.Q("hole-lie")?.parent?.Add(NoteRow("hole-lie-note","hole-lie-surface"));
_holeDock=_root.Q("hole-dock");
_holePanel=_root.Q("hole-panel");
AddMonitorLight();
// The data dock is wrapped so LateUpdate can hide it as one element when no shot is present.
_dataWrapper=new VisualElement();_dataWrapper.Add(_root.Q("data-dock"));
_drawer.Insert(2,_dataWrapper);
var historyCard=_root.Q("history-card");int hi=_drawer.IndexOf(historyCard);
_historyWrapper=new VisualElement();
// The wrapper takes the history card's place in the drawer and then receives the card.
_drawer.Insert(hi,_historyWrapper);_historyWrapper.Add(historyCard);
_drawer.Add(_root.Q("map-dock"));
_carry=_root.Q<Label>("carry");_total=_root.Q<Label>("total");_shotSource=_root.Q<Label>("shot-source");
_shotSummary=new VisualElement{name="shot-summary",pickingMode=PickingMode.Ignore};
_shotSummary.AddToClassList("shot-summary");
_carryTile=AddSummaryTile("CARRY","carry",_carry,hero:true);
_totalTile=AddSummaryTile("TOTAL","total",_total,hero:false);
_offlineTile=AddSummaryTile("OFFLINE","offline",_root.Q<Label>("offline"),hero:false);
_speedTile=AddSummaryTile("BALL SPEED","speed",_root.Q<Label>("ball-speed"),hero:false);
_summaryTiles=new[]{_carryTile,_totalTile,_offlineTile,_speedTile};
var hudRoot=_root.Q("hud-root");
/* The summary sits before the scorecard, or before the stats overlay when
 * the scorecard is not a direct child. */
var scorecard=hudRoot.Q("scorecard");
int summaryIndex=scorecard!=null&&scorecard.parent==hudRoot?hudRoot.IndexOf(scorecard):hudRoot.IndexOf(hudRoot.Q("stats-overlay"));
hudRoot.Insert(summaryIndex,_shotSummary);
// Starting closed also closes any manual shot panel on this object.
SetDetailsOpen(false);
}
/// <summary>
/// Builds a row of labels that ignore picking. The arrow and the second label are added only when
/// their names are given.
/// </summary>
static VisualElement NoteRow(string name,string firstLabel,string arrow=null,string secondLabel=null)
{
var row=new VisualElement{name=name,pickingMode=PickingMode.Ignore};
row.AddToClassList("hole-note-row");
row.Add(NoteLabel(firstLabel));
if(arrow!=null){var bend=new VisualElement{name=arrow,pickingMode=PickingMode.Ignore};
bend.AddToClassList("hole-note-arrow");
bend.style.display=DisplayStyle.None;row.Add(bend);}
if(secondLabel!=null)row.Add(NoteLabel(secondLabel));
return row;
}
static Label NoteLabel(string name)
{
var label=new Label{name=name,pickingMode=PickingMode.Ignore};
label.AddToClassList("hole-note");
return label;
}
void AddMonitorLight()
{
    var clubText=_root.Q("club-card")?.Q(null,"club-card-text");
    // Proceeds only when the first tile-label under the club card text is its direct child;
    // otherwise the card is left unchanged.
    if(!(clubText?.Q<Label>(null,"tile-label") is Label caption)||caption.parent!=clubText)return;
    var head=new VisualElement{name="club-card-head",pickingMode=PickingMode.Ignore};
    head.AddToClassList("club-card-head");
    // The head takes the caption's place and the caption then moves into it, so the light is added
    // after the caption within the head.
    clubText.Insert(clubText.IndexOf(caption),head);head.Add(caption);
    var light=new VisualElement{name="monitor-light",pickingMode=PickingMode.Ignore};
    light.AddToClassList("monitor-light");
    var mark=new VisualElement{name="monitor-light-mark",pickingMode=PickingMode.Ignore};
    mark.AddToClassList("monitor-light-mark");
    var word=new Label{name="monitor-light-word",pickingMode=PickingMode.Ignore};
    word.AddToClassList("tile-label");word.AddToClassList("monitor-light-word");
    light.Add(mark);light.Add(word);
    head.Add(light);light.style.display=DisplayStyle.None;
}
/// <summary>
/// Tiles join the summary in call order, which is also the order of _summaryTiles.
/// </summary>
SummaryTile AddSummaryTile(string caption,string key,Label source,bool hero)
{
    /* Ignore-picking keeps the tiles from catching pointer input. */
    var tile=new VisualElement{pickingMode=PickingMode.Ignore};
    tile.AddToClassList("shot-summary-tile");
    tile.AddToClassList($"shot-summary-tile--{key}");
    if(hero)tile.AddToClassList("shot-summary-tile--hero");
    var captionLabel=new Label(caption){pickingMode=PickingMode.Ignore};
    var valueLabel=new Label{pickingMode=PickingMode.Ignore};
    captionLabel.AddToClassList("shot-summary-label");
    valueLabel.AddToClassList("shot-summary-value");
    tile.Add(captionLabel);tile.Add(valueLabel);
    _shotSummary.Add(tile);
    return new SummaryTile{Tile=tile,Caption=captionLabel,Value=valueLabel,Source=source};
}
void RefreshShotSummary(bool hasShot)
{
    /* A reading with a total but no carry is a putt: the total becomes the
     * hero reading and the carry and offline tiles stay hidden. */
    bool hasCarry=HasReading(_carry),
         hasTotal=HasReading(_total),
         puttingState=!hasCarry&&hasTotal;
    // Example: with carry "--" and total "12 ft", puttingState is true, the total tile reads PUTT
    // and becomes the hero, and only the total and speed tiles may show.
    _totalTile.Caption.text=puttingState?"PUTT":"TOTAL";
    _totalTile.Tile.EnableInClassList("shot-summary-tile--hero",puttingState);
    _speedTile.Caption.text=puttingState?"SPEED":"BALL SPEED";
    _shotSummary.EnableInClassList("shot-summary--putt",puttingState);
    bool first=true;
    foreach(var tile in _summaryTiles)
    {
        bool visible=HasReading(tile.Source)
            &&(!puttingState||(!ReferenceEquals(tile,_carryTile)&&!ReferenceEquals(tile,_offlineTile)));
        /* Hidden tiles use display:none so they leave no layout behind; the
         * first visible tile carries the --first class. */
        tile.Tile.style.display=visible?DisplayStyle.Flex:DisplayStyle.None;
        tile.Tile.EnableInClassList("shot-summary-tile--first",visible&&first);
        // The first visible tile gets --first, so in a putt the total tile is first even though
        // carry comes earlier in the list. Hidden tiles keep their last copied value.
        if(visible){first=false;tile.Value.text=tile.Source.text;}
    }
    // The container always stays in layout. Whether it is seen is left to the shot-summary--shown
    // class, which is set only with a shot and at least one of carry or total.
    _shotSummary.style.display=DisplayStyle.Flex;
    _shotSummary.EnableInClassList("shot-summary--shown",hasShot&&(hasCarry||hasTotal));
}
/* Shows or hides the drawer; closing it also closes the manual shot panel. */
public void SetDetailsOpen(bool open)
{
    _detailsOpen=open;
    if(_drawer!=null)_drawer.style.display=open?DisplayStyle.Flex:DisplayStyle.None;
    // The caption is reset to DETAILS either way, and the on class shows the state.
    if(_detailsButton!=null){_detailsButton.text="DETAILS";_detailsButton.EnableInClassList("chip-button--on",open);}
    // Only closing touches the manual shot panel, and only one on this same GameObject.
    if(!open)GetComponent<ManualShotPanel>()?.SetOpen(false);
}
static bool HasReading(Label label)
=>label!=null&&!string.IsNullOrEmpty(label.text)&&label.text!="--"&&label.text!="–";
void OrganizeMain()
{
    MenuLayout.Build(_root);
}
static void WrapContents(VisualElement element,string className)
{
    // Children are copied to an array first because adding each to the body removes it from
    // element. The element ends up holding only the new scroll view.
    var existing=element.Children().ToArray();
    var body=new ScrollView(ScrollViewMode.Vertical){horizontalScrollerVisibility=ScrollerVisibility.Hidden};
    body.AddToClassList(className);
    foreach(var child in existing)body.Add(child);
    element.Add(body);
}
void AddTabs(string containerClass,string[] pageClasses,string[] titles)
{
    var container=_root.Q<VisualElement>(className:containerClass);if(container==null)return;
    var group=new TabGroup{Id=containerClass,Pages=pageClasses.Select(c=>container.Q<VisualElement>(className:c)).ToArray(),Buttons=new Button[titles.Length],Bar=new VisualElement()};
    // If any page class is missing, no bar is added and the group is not registered, so the
    // container keeps its plain layout.
    if(group.Pages.Any(p=>p==null))return;
    group.Bar.AddToClassList("responsive-tabs");
    for(int i=0;i<titles.Length;i++)
    {
        // A fresh copy per iteration is needed because capturing i itself would make every button
        // select page titles.Length.
        int page=i;
        var button=new Button(()=>SelectWorkspaceTab(containerClass,page)){text=titles[i],name=$"{containerClass}-tab-{i}"};
        button.AddToClassList("type-button");
        group.Buttons[i]=button;group.Bar.Add(button);
    }
    container.Insert(0,group.Bar);_groups.Add(group);
}
public void SelectWorkspaceTab(string workspace,int page)
{
    var group=_groups.Find(candidate=>candidate.Id==workspace);
    // Unknown workspaces and out-of-range pages are ignored.
    if(group==null||page<0||page>=group.Pages.Length)return;group.Selected=page;
    // _width is zero until the first layout after Attach, so until then this treats the layout as
    // compact.
    RefreshTabs(group,_width<1650);
}
/// <summary>
/// Destroys only the panel settings copy made in Attach, leaving the shared asset alone.
/// </summary>
void OnDestroy(){if(_ownedPanel!=null)Destroy(_ownedPanel);}
static void RefreshTabs(TabGroup group,bool compact)
{
    // Wide layouts hide the bar and show every page; compact ones show the bar and only the
    // selected page.
    group.Bar.style.display=compact?DisplayStyle.Flex:DisplayStyle.None;
    for(int i=0;i<group.Pages.Length;i++)
    {
        group.Pages[i].style.display=!compact||i==group.Selected?DisplayStyle.Flex:DisplayStyle.None;
        group.Buttons[i].EnableInClassList("type-button--selected",i==group.Selected);
    }
}
/// <summary>
/// Selected starts at 0, so the first page shows in compact layouts until a tab is chosen.
/// </summary>
sealed class TabGroup{public VisualElement Bar;public VisualElement[] Pages;public Button[] Buttons;public int Selected;public string Id;}
readonly List<TabGroup> _groups=new List<TabGroup>();
/// <summary>
/// -1 differs from any drawer top DrawerTop can return, so the first check counts as a move.
/// </summary>
float _drawerTop=-1;
/// <summary>
/// Refreshed on the root every LateUpdate once a root and panel settings exist.
/// </summary>
readonly TextBalance _balance=new TextBalance();
/// <summary>
/// The fully opaque colour that the course list and course holes scroll views fade into.
/// </summary>
static readonly Color CoursePanelColor=new Color32(0x11,0x1B,0x26,0xFF);
}}
