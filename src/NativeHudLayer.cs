/*
 * Draws the daily quest tracker as a UI Toolkit overlay built only from absolutely positioned
 * rectangles and labels. It sits inside the nearest screen-covering ancestor of the game's
 * QuestNotificationHolder. Attach finds that ancestor and builds the element tree. Sync is then
 * called repeatedly with the quest and pin lists and chooses scale, position and what to redraw.
 * Detach drops the tree so a later Attach rebuilds it. Sync caches what it last applied, so Layout
 * runs only on size changes and the two populate methods run only when their inputs or the layout
 * change.
 */
namespace StonewardsDailyQuestTracker;
using BepInEx.Logging; using System; using System.Collections.Generic; using UnityEngine; using UnityEngine.UIElements;
internal sealed class NativeHudLayer {
  /// <summary>
  /// All geometry is in reference units, where the panel is 310 wide at scale 1. A section is a
  /// 32-unit header, plus 30 per row, plus 5 of padding. Each section shows at most five rows.
  /// </summary>
  private const float Width=310,HeaderHeight=32,ItemHeight=30,FooterHeight=18,EdgeMargin=8; private const int MaxRows=5;
  private const float PinnedGap=8f,ReferenceWidth=1920f,ReferenceHeight=1080f,PanelSizeBoost=0.95f,RetrySeconds=5f;
  private static readonly Color GoldFrame=new Color(.72f,.64f,.48f,1),MainFill=new Color(.07450981f,.09019608f,.1254902f,.96f),HeaderFill=new Color(.29803923f,.18039216f,.1882353f,1),GoldText=new Color(.98f,.79f,.51f,1),PrimaryText=new Color(.98f,.9f,.76f,1),SuccessText=new Color(.47f,.87f,.56f,1),RowDivider=new Color(.71f,.63f,.48f,.27f);
  /// <summary>
  /// _notificationBranch is the child of _parent on the path down to the notification holder.
  /// Attached checks that both it and _panel still hang under _parent.
  /// </summary>
  private readonly ManualLogSource _log; private VisualElement _panelRoot,_parent,_notificationBranch,_panel; private readonly VisualElement[] _backgroundPieces=new VisualElement[2]; private readonly VisualElement[] _headerPieces=new VisualElement[2],_framePieces=new VisualElement[12],_bars=new VisualElement[MaxRows],_dividers=new VisualElement[MaxRows]; private VisualElement _headerDivider,_headerAccent; private readonly Label[] _ticks=new Label[MaxRows],_titles=new Label[MaxRows],_counters=new Label[MaxRows]; private Label _heading,_count,_footer,_empty;
  private VisualElement _pinnedGroup,_pinDivider; private readonly VisualElement[] _pinBackground=new VisualElement[2],_pinHeader=new VisualElement[2],_pinFrame=new VisualElement[12],_pinBars=new VisualElement[MaxRows],_pinDividers=new VisualElement[MaxRows]; private readonly Label[] _pinTicks=new Label[MaxRows],_pinTitles=new Label[MaxRows],_pinCounters=new Label[MaxRows]; private Label _pinHeading,_pinCount; private List<QuestView> _previousPins;
  /// <summary>
  /// The _previous fields hold what the last Sync applied, and NaN means nothing has been applied
  /// yet. _completedRows records, for each filled row, whether Populate put a completed quest
  /// there, so its final visibility pass can choose bar or tick.
  /// </summary>
  private Font _font,_checkFont; private float _nextSearch; private bool _reportedFailure; private float _previousX=float.NaN,_previousY=float.NaN,_previousSx=float.NaN,_previousSy=float.NaN,_previousHeight=float.NaN,_previousDailyHeight=float.NaN; private List<QuestView> _previousQuests; private CompletedQuestMode _previousMode; private int _previousTotal=-1; private bool _previousHasSeen; private readonly bool[] _completedRows=new bool[MaxRows];
  /// <summary>
  /// Attached is false once the game moves or removes either element, or the panel leaves the
  /// root's panel. The next Attach then rebuilds everything. IsDrawing also requires the panel to
  /// be displayed and more than 2 pixels in each direction.
  /// </summary>
  public NativeHudLayer(ManualLogSource log){_log=log;} public bool Attached=>_panel!=null&&_parent!=null&&_panelRoot!=null&&_notificationBranch!=null&&_panel.parent==_parent&&_notificationBranch.parent==_parent&&_panel.panel!=null&&_panel.panel==_panelRoot.panel; public bool IsDrawing=>Attached&&_panel.resolvedStyle.display!=DisplayStyle.None&&_panel.worldBound.width>2f&&_panel.worldBound.height>2f;
  /// <summary>
  /// Guard order matters. A null or panel-less root detaches at once. Reattaching to the same root
  /// does nothing. Any stale tree is detached before the retry timer is checked, so a failed search
  /// leaves nothing attached for up to RetrySeconds.
  /// </summary>
  public void Attach(VisualElement root){ if(root==null||root.panel==null){Detach();return;} if(Attached&&_panelRoot==root)return; if(_panel!=null)Detach(); if(Time.unscaledTime<_nextSearch)return;
    // Walks up from the holder until an ancestor covers the viewport, keeping in branch the child
    // just below it. If no ancestor qualifies, the search is throttled and retried later.
    try{ VisualElement holder=root.Q<VisualElement>("QuestNotificationHolder"); if(holder==null||holder.panel!=root.panel){Retry("QuestNotificationHolder unavailable.");return;} VisualElement branch=holder; VisualElement parent=holder.parent; Rect viewport=root.worldBound; while(parent!=null&&!CoversViewport(parent.worldBound,viewport)){branch=parent;parent=parent.parent;} if(parent==null){Retry("No screen-sized ancestor for QuestNotificationHolder.");return;}
      // The panel is added as the last child, and then the notification branch is moved after it,
      // so notifications draw on top of the tracker. Clearing the cached list and position forces
      // the next Sync to place and fill the new elements.
      InitializeStyles(); BuildPanel(); parent.Add(_panel); branch.BringToFront(); _panelRoot=root;_parent=parent;_notificationBranch=branch;_previousQuests=null;_previousHeight=float.NaN;_previousX=float.NaN;_reportedFailure=false; _log.LogInfo("Native quest HUD inserted before notification branch '"+branch.name+"'. No IMGUIContainer is used.");
    }catch(Exception error){Detach();Retry("Native quest HUD failed: "+error.Message);} }
  /// <summary>
  /// Each failure pushes the next search 5 seconds out, but the warning is logged only once until a
  /// successful Attach clears _reportedFailure.
  /// </summary>
  private void Retry(string reason){ _nextSearch=Time.unscaledTime+RetrySeconds; if(_reportedFailure)return; _reportedFailure=true; _log.LogWarning(reason+" Using legacy OnGUI HUD."); }
  /// <summary>
  /// The candidate must be at least 92% of the viewport in each dimension, with every edge within
  /// 4% of the viewport edge. For 1920x1080 it needs width ≥ 1766.4, height ≥ 993.6, xMin ≤ 76.8,
  /// yMin ≤ 43.2, xMax ≥ 1843.2 and yMax ≥ 1036.8.
  /// </summary>
  private static bool CoversViewport(Rect candidate,Rect viewport){ return candidate.width>=viewport.width*.92f && candidate.height>=viewport.height*.92f && candidate.xMin<=viewport.xMin+viewport.width*.04f && candidate.yMin<=viewport.yMin+viewport.height*.04f && candidate.xMax>=viewport.xMax-viewport.width*.04f && candidate.yMax>=viewport.yMax-viewport.height*.04f; }
  /// <summary>
  /// In Hide mode only unfinished quests take rows. Pins are capped at MaxRows, so extra pins are
  /// never shown.
  /// </summary>
  public void Sync(List<QuestView> quests,bool visible,PanelCorner anchor,int horizontalInset,int verticalInset,float requestedScale,float readabilityScale,bool autoScaleToResolution,CompletedQuestMode completedMode,bool showStatus,Rect? currencyBadge,int currencyGap,int totalDailyQuests,bool hasSeenDailyQuests,List<QuestView> pinned){ if(!Attached)return; int remaining=0; for(int i=0;i<quests.Count;i++)if(!quests[i].Completed)remaining++; int modeCount=completedMode==CompletedQuestMode.Hide?remaining:quests.Count; bool empty=modeCount==0; int pinRows=Math.Min(pinned.Count,MaxRows);
 // Hides the panel when it is switched off or has nothing to say: no pins, no quests, no status
 // and no daily quests ever seen. Otherwise it re-enables the panel only if it was hidden.
 if(!visible||(pinRows==0&&empty&&quests.Count==0&&!showStatus&&!hasSeenDailyQuests)){_panel.style.display=DisplayStyle.None;return;} if(_panel.resolvedStyle.display==DisplayStyle.None)_panel.style.display=DisplayStyle.Flex;
 // Heights are in reference units. With 7 quests, 3 done, in a mode other than Hide, that gives
 // rows 5 and overflow 2, so the daily height is 32+150+5+18 = 205. Two pins add 8+97, for 310 in
 // all. The scale is the clamped font scale times the resolution factor, e.g. 1×1.2×0.95 = 1.14 at
 // 1920x1080. It is then capped so the panel fits the screen, or the space below the currency
 // badge. A target of zero or less leaves the previous layout untouched.
 int rows=Math.Min(modeCount,MaxRows); int overflow=Math.Max(0,modeCount-rows); float dailyHeight=HeaderHeight+(empty?39f:rows*ItemHeight+5f)+(overflow>0?FooterHeight:0f); float pinHeight=pinRows>0?HeaderHeight+pinRows*ItemHeight+5f:0f; float height=dailyHeight+(pinRows>0?PinnedGap+pinHeight:0f); float fontScale=Mathf.Clamp(requestedScale*Mathf.Clamp(readabilityScale,1f,1.4f)*PanelSizeBoost,.55f,1.8f); float resolutionFactor=autoScaleToResolution?Mathf.Min(Screen.width/ReferenceWidth,Screen.height/ReferenceHeight):1f; float target=fontScale*resolutionFactor; target=Mathf.Min(target,(Screen.width-EdgeMargin*2)/Width,(Screen.height-EdgeMargin*2)/height); bool hasCurrencyAnchor=anchor==PanelCorner.TopRight&&currencyBadge.HasValue&&currencyBadge.Value.yMax>=0&&currencyBadge.Value.yMax<Screen.height-60f; float anchorTop=hasCurrencyAnchor?currencyBadge.Value.yMax:0f; float gap=Mathf.Max(0,currencyGap); if(hasCurrencyAnchor){float available=Screen.height-EdgeMargin-anchorTop-gap; if(available>=48f)target=Mathf.Min(target,available/height); else hasCurrencyAnchor=false;} if(autoScaleToResolution&&!hasCurrencyAnchor){float available=Screen.height-Mathf.Max(EdgeMargin,verticalInset)-EdgeMargin;if(available>=72f)target=Mathf.Min(target,available/height);} if(target<=0f)return;
 // sx and sy are the panel's screen size. Corner anchors use the larger of the inset and the
 // 8-pixel margin. The currency anchor aligns the panel's right edge with the badge and puts its
 // top the gap below it. The final clamp keeps the whole panel 8 pixels inside the screen.
 float sx=Width*target,sy=height*target; bool right=anchor==PanelCorner.TopRight||anchor==PanelCorner.BottomRight; bool bottom=anchor==PanelCorner.BottomRight||anchor==PanelCorner.BottomLeft; float x=right?Screen.width-Mathf.Max(EdgeMargin,horizontalInset)-sx:Mathf.Max(EdgeMargin,horizontalInset); float y=bottom?Screen.height-Mathf.Max(EdgeMargin,verticalInset)-sy:Mathf.Max(EdgeMargin,verticalInset); if(hasCurrencyAnchor){x=currencyBadge.Value.xMax-sx;y=anchorTop+gap;} x=Mathf.Clamp(x,EdgeMargin,Screen.width-sx-EdgeMargin);y=Mathf.Clamp(y,EdgeMargin,Screen.height-sy-EdgeMargin);
 // Converts screen pixels into the parent's local space using the root's size relative to the
 // screen. It also removes the parent's offset from the root. Layout runs only when scale, total
 // height or daily height move by more than 0.01.
 Rect panelBox=_panelRoot.worldBound,parentBox=_parent.worldBound; float parentScaleX=panelBox.width/Screen.width,parentScaleY=panelBox.height/Screen.height; float localX=x*parentScaleX-(parentBox.xMin-panelBox.xMin),localY=y*parentScaleY-(parentBox.yMin-panelBox.yMin),localSx=target*parentScaleX,localSy=target*parentScaleY; if(Different(localX,_previousX)||Different(localY,_previousY)){_panel.style.left=localX;_panel.style.top=localY;_previousX=localX;_previousY=localY;} bool changed=Different(localSx,_previousSx)||Different(localSy,_previousSy)||Different(height,_previousHeight)||Different(dailyHeight,_previousDailyHeight); if(changed){Layout(localSx,localSy,dailyHeight,height,rows,overflow,pinRows);_previousSx=localSx;_previousSy=localSy;_previousHeight=height;_previousDailyHeight=dailyHeight;}
 // The total shown in the header is never below the number of listed quests. For example, 3 listed
 // quests with totalDailyQuests 5 reads "x/5 LEFT".
 int total=Math.Max(quests.Count,totalDailyQuests);
  // Quest lists are compared by reference, so a caller that edits the same list in place does not
  // trigger a repopulate. A layout change also forces Populate, because Layout resets title
  // offsets that Populate adjusts for completed rows.
  if((_previousQuests!=quests||_previousMode!=completedMode||_previousTotal!=total||_previousHasSeen!=hasSeenDailyQuests)||changed){Populate(quests,completedMode,remaining,total,rows,overflow,empty,hasSeenDailyQuests);_previousQuests=quests;_previousMode=completedMode;_previousTotal=total;_previousHasSeen=hasSeenDailyQuests;}
  // Pins follow the same reference rule as quests, and they are refilled after any layout change.
  if(!ReferenceEquals(_previousPins,pinned)||changed){PopulatePins(pinned);_previousPins=pinned;} }
  /// <summary>
  /// A NaN previous value always counts as different, which is how the first Sync after Attach or
  /// Detach applies everything.
  /// </summary>
  private static bool Different(float a,float b)=>float.IsNaN(b)||Mathf.Abs(a-b)>.01f;
  /// <summary>
  /// Runs its search only until a font is cached. An exact "Jersey10-Regular" match wins, and the
  /// first "Jersey10-Regular2" is kept as a fallback. Built-in Arial is loaded for the tick glyph,
  /// and it also becomes the text font when neither name is found.
  /// </summary>
  private void InitializeStyles(){ if(_font!=null)return; Font[] fonts=Resources.FindObjectsOfTypeAll<Font>(); foreach(Font font in fonts){if(font==null)continue;if(font.name=="Jersey10-Regular"){_font=font;break;}if(_font==null&&font.name=="Jersey10-Regular2")_font=font;} try{_checkFont=Resources.GetBuiltinResource<Font>("Arial.ttf");}catch(Exception){} if(_font==null)_font=_checkFont; }
  /// <summary>
  /// Creation order is paint order. Fills go first, then frame pieces, then labels, so text draws
  /// over the frames. The pinned group is added after the daily rows and clips its own children.
  /// All elements ignore picking, so the overlay never takes input.
  /// </summary>
  private void BuildPanel(){ _panel=new VisualElement{name="StonewardsDailyQuestTracker", pickingMode=PickingMode.Ignore}; _panel.style.position=Position.Absolute; _panel.style.backgroundColor=Color.clear; _panel.style.overflow=Overflow.Hidden; for(int i=0;i<_backgroundPieces.Length;i++)_backgroundPieces[i]=MakeRect(_panel,MainFill); for(int i=0;i<_headerPieces.Length;i++)_headerPieces[i]=MakeRect(_panel,HeaderFill); for(int i=0;i<_framePieces.Length;i++)_framePieces[i]=MakeRect(_panel,GoldFrame); _headerDivider=MakeRect(_panel,GoldFrame); _headerAccent=MakeRect(_panel,GoldText); _heading=MakeLabel(_panel,GoldText,TextAnchor.MiddleLeft); _count=MakeLabel(_panel,GoldText,TextAnchor.MiddleRight); _empty=MakeLabel(_panel,PrimaryText,TextAnchor.MiddleCenter); _footer=MakeLabel(_panel,GoldText,TextAnchor.MiddleCenter); _heading.text="DAILY QUESTS"; for(int i=0;i<MaxRows;i++){ _bars[i]=MakeRect(_panel,GoldText); _ticks[i]=MakeLabel(_panel,SuccessText,TextAnchor.MiddleLeft,_checkFont); _ticks[i].text="✔"; _titles[i]=MakeLabel(_panel,PrimaryText,TextAnchor.MiddleLeft); _counters[i]=MakeLabel(_panel,GoldText,TextAnchor.MiddleRight); _dividers[i]=MakeRect(_panel,RowDivider);} _pinnedGroup=new VisualElement{name="DailyQuestTrackerPinnedMissions",pickingMode=PickingMode.Ignore};_pinnedGroup.style.position=Position.Absolute;_pinnedGroup.style.overflow=Overflow.Hidden;_panel.Add(_pinnedGroup);for(int i=0;i<_pinBackground.Length;i++){_pinBackground[i]=MakeRect(_pinnedGroup,MainFill);_pinHeader[i]=MakeRect(_pinnedGroup,HeaderFill);}for(int i=0;i<_pinFrame.Length;i++)_pinFrame[i]=MakeRect(_pinnedGroup,GoldFrame);_pinDivider=MakeRect(_pinnedGroup,GoldFrame);_pinHeading=MakeLabel(_pinnedGroup,GoldText,TextAnchor.MiddleLeft);_pinHeading.text="PINNED QUESTS";_pinCount=MakeLabel(_pinnedGroup,GoldText,TextAnchor.MiddleRight);for(int i=0;i<MaxRows;i++){_pinBars[i]=MakeRect(_pinnedGroup,GoldText);_pinTicks[i]=MakeLabel(_pinnedGroup,SuccessText,TextAnchor.MiddleLeft,_checkFont);_pinTicks[i].text="✔";_pinTitles[i]=MakeLabel(_pinnedGroup,PrimaryText,TextAnchor.MiddleLeft);_pinCounters[i]=MakeLabel(_pinnedGroup,GoldText,TextAnchor.MiddleRight);_pinDividers[i]=MakeRect(_pinnedGroup,RowDivider);} }
  private static VisualElement MakeRect(VisualElement parent,Color color){ var element=new VisualElement{pickingMode=PickingMode.Ignore}; element.style.position=Position.Absolute; element.style.backgroundColor=color; parent.Add(element); return element; }
  /// <summary>
  /// The explicit font argument, used for ticks, takes priority over the shared font. If neither is
  /// available, the label keeps its default font.
  /// </summary>
  private Label MakeLabel(VisualElement parent,Color color,TextAnchor anchor,Font font=null){var label=new Label{pickingMode=PickingMode.Ignore};label.style.position=Position.Absolute;label.style.color=color;label.style.unityTextAlign=anchor;label.style.whiteSpace=WhiteSpace.NoWrap;label.style.overflow=Overflow.Hidden;if(font!=null||_font!=null)label.style.unityFont=font??_font;parent.Add(label);return label;}
  /// <summary>
  /// Positions and sizes are multiplied per axis, and negative sizes become zero. For example, a
  /// height-14 bar on a section shorter than 14 collapses instead of failing.
  /// </summary>
  private static void SetRect(VisualElement element,float x,float y,float width,float height,float sx,float sy){ element.style.left=x*sx;element.style.top=y*sy;element.style.width=Mathf.Max(0f,width*sx);element.style.height=Mathf.Max(0f,height*sy); }
  /// <summary>
  /// Font size follows only the vertical scale and never drops below 9, so 16 points at sy 0.5
  /// gives 9, not 8.
  /// </summary>
  private static void SetFont(Label label,float points,float sy)=>label.style.fontSize=Mathf.Max(9f,points*sy);
  private void Layout(float sx,float sy,float height,float totalHeight,int rows,int overflow,int pinRows){
    // The two background pieces overlap into a shape with corners notched by 7 units, and the
    // header pieces repeat that shape. The 12 frame pieces draw the top and bottom edges, the two
    // sides, and two 3x2 steps at each corner, so the gold border follows the notches. Here height
    // is the daily section only, while the panel itself spans totalHeight.
    _panel.style.width=Width*sx;_panel.style.height=totalHeight*sy;SetRect(_backgroundPieces[0],7,0,296,height,sx,sy);SetRect(_backgroundPieces[1],0,7,Width,height-14,sx,sy);SetRect(_headerPieces[0],7,2,296,ItemHeight,sx,sy);SetRect(_headerPieces[1],2,7,306,25,sx,sy);SetRect(_framePieces[0],8,0,294,2,sx,sy);SetRect(_framePieces[1],5,2,3,2,sx,sy);SetRect(_framePieces[2],2,5,3,2,sx,sy);SetRect(_framePieces[3],302,2,3,2,sx,sy);SetRect(_framePieces[4],305,5,3,2,sx,sy);SetRect(_framePieces[5],0,7,2,height-14,sx,sy);SetRect(_framePieces[6],308,7,2,height-14,sx,sy);SetRect(_framePieces[7],8,height-2,294,2,sx,sy);SetRect(_framePieces[8],5,height-4,3,2,sx,sy);SetRect(_framePieces[9],2,height-7,3,2,sx,sy);SetRect(_framePieces[10],302,height-4,3,2,sx,sy);SetRect(_framePieces[11],305,height-7,3,2,sx,sy);SetRect(_headerDivider,2,31,306,1,sx,sy);SetRect(_headerAccent,10,28,46,1,sx,sy);
    // The footer sits right under the last daily row, e.g. at 35+5×30 = 185 with five rows, which
    // fits within the 18-unit footer band added to the daily height.
    SetRect(_heading,13,3,178,26,sx,sy);SetRect(_count,190,3,105,26,sx,sy);SetRect(_empty,13,37,284,ItemHeight,sx,sy);SetRect(_footer,13,35f+rows*ItemHeight,284,16,sx,sy);SetFont(_heading,18,sy);SetFont(_count,16,sy);SetFont(_empty,15,sy);SetFont(_footer,13,sy);
    // Row i starts at 35+30i, so row 4 starts at 155 and its divider lies at 183. Titles are reset
    // to left 16 and width 219 here, and Populate narrows them for completed rows.
    for(int i=0;i<MaxRows;i++){float y=35f+i*ItemHeight;SetRect(_bars[i],8,y+6,2,17,sx,sy);SetRect(_ticks[i],7,y+2,24,24,sx,sy);SetRect(_titles[i],16,y+1,219,24,sx,sy);SetRect(_counters[i],240,y+1,57,24,sx,sy);SetRect(_dividers[i],11,y+ItemHeight-2,288,1,sx,sy);SetFont(_ticks[i],19,sy);SetFont(_titles[i],17,sy);SetFont(_counters[i],16,sy);}LayoutPins(sx,sy,height,pinRows);}
  /// <summary>
  /// The pinned group is placed 8 units below the daily section, and its children use coordinates
  /// relative to the group. So the pinned frame repeats the daily frame with pinHeight in place of
  /// the daily height. Zero pin rows hide the group and skip the rest.
  /// </summary>
  private void LayoutPins(float sx,float sy,float dailyHeight,int rows){_pinnedGroup.style.display=rows>0?DisplayStyle.Flex:DisplayStyle.None;if(rows==0)return;float pinHeight=HeaderHeight+rows*ItemHeight+5f;SetRect(_pinnedGroup,0,dailyHeight+PinnedGap,Width,pinHeight,sx,sy);SetRect(_pinBackground[0],7,0,296,pinHeight,sx,sy);SetRect(_pinBackground[1],0,7,Width,pinHeight-14,sx,sy);SetRect(_pinHeader[0],7,2,296,ItemHeight,sx,sy);SetRect(_pinHeader[1],2,7,306,25,sx,sy);SetRect(_pinFrame[0],8,0,294,2,sx,sy);SetRect(_pinFrame[1],5,2,3,2,sx,sy);SetRect(_pinFrame[2],2,5,3,2,sx,sy);SetRect(_pinFrame[3],302,2,3,2,sx,sy);SetRect(_pinFrame[4],305,5,3,2,sx,sy);SetRect(_pinFrame[5],0,7,2,pinHeight-14,sx,sy);SetRect(_pinFrame[6],308,7,2,pinHeight-14,sx,sy);SetRect(_pinFrame[7],8,pinHeight-2,294,2,sx,sy);SetRect(_pinFrame[8],5,pinHeight-4,3,2,sx,sy);SetRect(_pinFrame[9],2,pinHeight-7,3,2,sx,sy);SetRect(_pinFrame[10],302,pinHeight-4,3,2,sx,sy);SetRect(_pinFrame[11],305,pinHeight-7,3,2,sx,sy);SetRect(_pinDivider,2,31,306,1,sx,sy);SetRect(_pinHeading,13,3,178,26,sx,sy);SetRect(_pinCount,190,3,105,26,sx,sy);SetFont(_pinHeading,18,sy);SetFont(_pinCount,15,sy);for(int i=0;i<MaxRows;i++){float y=35f+i*ItemHeight;SetRect(_pinBars[i],8,y+6,2,17,sx,sy);SetRect(_pinTicks[i],7,y+2,24,24,sx,sy);SetRect(_pinTitles[i],16,y+1,219,24,sx,sy);SetRect(_pinCounters[i],240,y+1,57,24,sx,sy);SetRect(_pinDividers[i],11,y+ItemHeight-2,288,1,sx,sy);SetFont(_pinTicks[i],19,sy);SetFont(_pinTitles[i],17,sy);SetFont(_pinCounters[i],16,sy);}}
  /// <summary>
  /// The header counts shown pins against the five-row cap, so 7 pins read "5/5". Progress is
  /// capped at the target, so 7 of 5 shows "5/5". Without both numbers the counter shows "DONE" for
  /// a finished quest, otherwise "—".
  /// </summary>
  private void PopulatePins(List<QuestView> pins){int rows=Math.Min(pins.Count,MaxRows);_pinCount.text=rows+"/"+MaxRows;for(int i=0;i<MaxRows;i++){bool visible=i<rows;QuestView q=visible?pins[i]:null;bool done=visible&&q.Completed;_pinBars[i].style.display=visible&&!done?DisplayStyle.Flex:DisplayStyle.None;_pinTicks[i].style.display=done?DisplayStyle.Flex:DisplayStyle.None;_pinTitles[i].style.display=visible?DisplayStyle.Flex:DisplayStyle.None;_pinCounters[i].style.display=visible?DisplayStyle.Flex:DisplayStyle.None;_pinDividers[i].style.display=visible?DisplayStyle.Flex:DisplayStyle.None;if(!visible)continue;_pinTitles[i].style.color=done?SuccessText:PrimaryText;_pinCounters[i].style.color=done?SuccessText:GoldText;_pinTitles[i].text=q.Title??"Mission";_pinCounters[i].text=q.Progress.HasValue&&q.Target.HasValue?Math.Min(q.Progress.Value,q.Target.Value)+"/"+q.Target.Value:(done?"DONE":"—");}}
  /// <summary>
  /// Only Mark mode runs a second pass, which lists completed quests after all unfinished ones.
  /// With one pass, rows come only from unfinished quests. Completed titles move right to 33 and
  /// lose 17 units of width to make room for the tick. _previousSx must already hold the scale from
  /// the Layout call in the same Sync, or those offsets use the old scale. The final loop hides
  /// every row from row onward.
  /// </summary>
  private void Populate(List<QuestView> quests,CompletedQuestMode mode,int remaining,int total,int rows,int overflow,bool empty,bool hasSeenDailyQuests){ _count.text=quests.Count==0&&!hasSeenDailyQuests?"—":remaining+"/"+total+" LEFT"; _empty.style.display=empty?DisplayStyle.Flex:DisplayStyle.None; _empty.text=quests.Count==0&&!hasSeenDailyQuests?"QUEST PROGRESS NOT DETECTED":"ALL QUESTS COMPLETED"; _footer.style.display=overflow>0?DisplayStyle.Flex:DisplayStyle.None; _footer.text="+ "+overflow+" MORE QUESTS"; int row=0; for(int pass=0;pass<(mode==CompletedQuestMode.Mark?2:1);pass++){ bool requested=pass==1; for(int i=0;i<quests.Count&&row<MaxRows;i++){ QuestView q=quests[i]; if(q.Completed!=requested)continue; bool done=q.Completed; _completedRows[row]=done; _bars[row].style.display=done?DisplayStyle.None:DisplayStyle.Flex; _ticks[row].style.display=done?DisplayStyle.Flex:DisplayStyle.None; _titles[row].style.color=done?SuccessText:PrimaryText; _counters[row].style.color=done?SuccessText:GoldText; _titles[row].text=q.Title ?? "Daily quest"; _counters[row].text=q.Progress is int progress&&q.Target is int target?Math.Min(progress,target)+"/"+target:(done?"DONE":"—"); _titles[row].style.left=((done?33f:16f)*_previousSx); _titles[row].style.width=((done?202f:219f)*_previousSx); row++; } } for(int i=0;i<MaxRows;i++){bool visible=i<row;_bars[i].style.display=visible&&!_completedRows[i]?DisplayStyle.Flex:DisplayStyle.None;_ticks[i].style.display=visible&&_completedRows[i]?DisplayStyle.Flex:DisplayStyle.None;_titles[i].style.display=visible?DisplayStyle.Flex:DisplayStyle.None;_counters[i].style.display=visible?DisplayStyle.Flex:DisplayStyle.None;_dividers[i].style.display=visible?DisplayStyle.Flex:DisplayStyle.None;} }
  /// <summary>
  /// Exceptions from removing the panel are ignored, so Detach can be called even after the game
  /// has torn down the tree. Resetting the cached values to NaN makes the next Sync place, size and
  /// fill everything again.
  /// </summary>
  public void Detach(){ try{ _panel?.RemoveFromHierarchy(); }catch(Exception){} _panel=null;_panelRoot=null;_parent=null;_notificationBranch=null;_previousQuests=null;_previousPins=null;_previousX=_previousY=_previousSx=_previousSy=_previousHeight=float.NaN; }
}
