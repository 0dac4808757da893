/*
 * Shows a library of courses as cards inside the main menu's course panel, built from the
 * designer's saved summaries, broken files, built-in courses and a shelf of courses from public
 * map data. Bind must run first, since Show, Refresh and FocusPlay return early until the library
 * element is found. Refresh rebuilds the card tree only when a text signature of the library
 * changes, then re-marks the chosen card. Card pictures load through CoursePictures and arrive by
 * event. Update runs each frame to load pictures, hold keyboard focus and repaint the import
 * buttons from the current import job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LannoRex.Core;
using LannoRex.Connectors.CourseImport;
using UnityEngine;
using UnityEngine.UIElements;
// The course library over the main menu's course panel: saved courses, built-in ones and
// courses offered from public map data, each as a card.
namespace LannoRex.Game {
    internal sealed class CourseLibrary : IDisposable {
        public const string ShowingClass="course-panel--library";
        const string CardClass="library-card";
        const string SelectedClass="library-card--selected";
        const string ProblemClass="library-card--problem";
        const string FamousClass="library-card--famous";
        const string ImageReadyClass="library-card-image--ready";
        /// <summary>
        /// _cards holds one entry per card in grid order, and Rebuild refills it each time;
        /// selection, focus and picture lookups all scan it.
        /// </summary>
        readonly CourseMenuContext _ui; readonly CourseDesigner _designer;
        readonly List<Card> _cards=new List<Card>();
        /// <summary>
        /// Reused buffers for OnNavigate, kept index-aligned: _boxes[i] is the world rectangle of
        /// _stops[i].
        /// </summary>
        readonly List<Button> _stops=new List<Button>();
        readonly List<Rect> _boxes=new List<Rect>();
        readonly CoursePictures _pictures=new CoursePictures();
        readonly TwoPressArm _arm=new TwoPressArm();
        VisualElement _root,_panel; ScrollView _grid; Button _play,_edit;
        /// <summary>
        /// Panels that, while displayed, cover the library; Covered checks them before any focus or
        /// navigation work.
        /// </summary>
        VisualElement[] _covers=new VisualElement[0];
        /// <summary>
        /// _made is the signature of the last build. Resetting it to empty forces the next Refresh
        /// to rebuild, because Signature always ends with a units part and so never returns empty.
        /// </summary>
        bool _showing; string _made=string.Empty;
        /// <summary>
        /// The _offers… fields cache what RefreshOffers last painted, so it can skip the loop when
        /// nothing changed; _offers counts the famous offer cards.
        /// </summary>
        int _offers; bool _offersShown; ImportJob _offersJob; int _offersPercent;
        bool _offersWaiting; string _offersArmed;
        public CourseLibrary(CourseMenuContext ui,CourseDesigner designer){_ui=ui;_designer=designer;
            // The handlers use course names and famous keys, not card objects, so a picture that
            // arrives after a rebuild still reaches the new cards.
            _pictures.Ready+=(courseName,texture)=>OnPictureReady(courseName,texture);
            _pictures.FamousReady+=(key,texture)=>OnFamousPictureReady(key,texture);
        }
        public bool IsBound=>_root!=null; public bool IsShowing=>_root!=null&&_showing;
        /// <summary>Attaches to a panel. Safe to call again, binding the same element does nothing.</summary>
        public void Bind(VisualElement root){var me=root.Q<VisualElement>("course-library");if(me==null||me==_root)return;
            // _panel is the library's parent; the showing class is toggled there, not on the
            // library element.
            _root=me;_panel=me.parent;_grid=me.Q<ScrollView>("course-library-grid");_play=me.Q<Button>("course-library-play");
            _edit=me.Q<Button>("course-library-edit");
            // a new element means new cards
            _cards.Clear();_made=string.Empty;
            // Each button is wired by element name within the library element.
            _ui.Click(me,"course-library-back",_ui.Close);
            _ui.Click(me,"course-library-new",_designer.DesignNewCourse);
            _ui.Click(me,"course-library-import",_designer.OpenImport);
            _ui.Click(me,"course-library-edit",()=>_designer.ShowDesigner());
            _ui.Click(me,"course-library-play",_designer.PlayCourseOnShow);
            // The covers are looked up from the whole root, because they are siblings of the
            // library and not inside it.
            _covers=new[]{root.Q<VisualElement>("import-panel"),root.Q<VisualElement>("online-panel"),root.Q<VisualElement>("tree-panel")};
            me.RegisterCallback<NavigationMoveEvent>(OnNavigate,TrickleDown.NoTrickleDown);
        }
        /// <summary>
        /// Does nothing until bound. Play focus is requested after a 30 ms delay so the check runs
        /// against the shown state.
        /// </summary>
        public void Show(bool focusPlay){if(_root==null)return;
            _showing=true;_panel?.AddToClassList(ShowingClass);
            Refresh();ScrollToSelected();
            if(focusPlay)FocusPlay(30);
        }
        public void Hide(){_showing=false;_panel?.RemoveFromClassList(ShowingClass);}
        /// <summary>Rebuilds the cards only when the library changed, then marks the chosen
        /// card and refreshes the last played lines.</summary>
        public void Refresh(){if(_grid==null)return;
            // Ordinal comparison of the full signature text; any changed path, name, write time,
            // problem kind, built-in name or unit setting rebuilds.
            var signature=Signature();bool rebuild=!string.Equals(signature,_made,StringComparison.Ordinal);
            if(rebuild){_made=signature;Rebuild();}
            MarkSelected();RefreshLines();
            // Show already scrolls after its own Refresh, so this scroll only covers rebuilds that
            // happen while the library is open.
            if(rebuild&&IsShowing)ScrollToSelected();
        }
        /// <summary>Keeps the chosen course's card lit.</summary>
        public void MarkSelected(){
            var shown=_designer.Course;bool saved=_designer.IsSaved;
            foreach(var card in _cards)card.Root.EnableInClassList(SelectedClass,IsOnShow(card,shown,saved));
            // Play needs a shown course with at least one hole; Edit only needs a shown course.
            bool any=shown!=null&&shown.holes.Count>0;
            _play?.SetEnabled(any);_edit?.SetEnabled(shown!=null);
        }
        /// <summary>
        /// Problem and offer cards never count as chosen. The saved flag must match, so a built-in
        /// and a saved course with the same name are told apart. If two saved cards share the name,
        /// both are lit.
        /// </summary>
        static bool IsOnShow(Card card,CourseSpec shown,bool saved)=>
            shown!=null&&card.Problem==null&&card.Offer==null&&card.Saved==saved
            &&string.Equals(card.CourseName,shown.name,StringComparison.Ordinal);
        public bool HasSelection=>SelectedCard()!=null;
        /// <summary>Refreshes each saved card's tag. The cards themselves only rebuild when the
        /// library changes.</summary>
        public void RefreshTags(){
            // Only saved course cards get a Tag and TagCourse, so built-in, problem and offer
            // cards are skipped.
            foreach(var card in _cards){if(card.Tag==null||card.TagCourse==null)continue;
                string text=_designer.ListTagFor(card.TagCourse,out var tone);
                // An empty tag text hides the label instead of leaving an empty pill.
                card.Tag.text=text;card.Tag.style.display=(text.Length>0)?DisplayStyle.Flex:DisplayStyle.None;
                card.Tag.EnableInClassList("library-card-tag--accent",tone==CloudTagTone.Accent);
                card.Tag.EnableInClassList("library-card-tag--warn",tone==CloudTagTone.Warn);}
        }
        public void Update(){
            // Pictures keep loading even while the library is hidden; focus and offer repaint only
            // run while it shows.
            _pictures.Update();
            if(IsShowing){KeepFocus();RefreshOffers();} }
        public void Closed(){_pictures.Clear();
            // Drops the loaded textures from the cards along with the picture cache, and clears
            // _made so the next Refresh rebuilds and requests pictures again.
            foreach(var card in _cards)if(card.Image!=null){card.Image.style.backgroundImage=StyleKeyword.Null;card.Image.RemoveFromClassList(ImageReadyClass);}
            _made=string.Empty;_arm.Disarm();}
        public void Dispose(){Closed();}
        public void FocusPlay(long delayMs){
            var play=_play;if(play==null)return;
            // The button is captured now, and the delayed check re-tests that the menu is open,
            // the library shows, the button is still attached and enabled, and no cover is up.
            play.schedule.Execute(()=>{if(_ui.IsOpen&&IsShowing&&play.panel!=null&&play.enabledInHierarchy&&!Covered())play.Focus();}).ExecuteLater(delayMs);}
        // -- building -----------------------------------------------------
        string Signature(){var sb=new StringBuilder();
            // Write ticks are included so re-saving a file under the same path and name still
            // rebuilds its card.
            foreach(var summary in _designer.Summaries)sb.Append("s|").Append(summary.FilePath).Append('|').Append(summary.Name).Append('|').Append(summary.WrittenUtc.Ticks).Append('\n');
            foreach(var problem in _designer.Problems)sb.Append("p|").Append(problem.FilePath).Append('|').Append((int)problem.Kind).Append('\n');
            foreach(var course in _designer.BuiltInCourses)sb.Append("b|").Append(course.name).Append('\n');
            // Units are part of the signature because the facts line on each card is formatted in
            // them; switching units alone changes only this tail and forces a rebuild.
            sb.Append("u|").Append(_ui.Units);
            return sb.ToString();}
        void Rebuild(){
            // The focused card's keys are kept so focus can return after the grid is rebuilt;
            // FamousKey lets focus move from an offer card to the saved card that replaces it once
            // imported.
            var previous=FocusedCard();var selectedKey=previous?.Key;var selectedFamousKey=previous?.FamousKey;
            _grid.Clear();_cards.Clear();_offers=0;
            var saved=_designer.Summaries;var problems=_designer.Problems;
            // The shelf claims saved summaries that belong to a famous course; those are listed
            // under public map data, not under your courses.
            var shelf=FamousCourses.Shelf(FamousCourses.All,saved);
            int yours=0;foreach(var s in saved)if(!shelf.Claims(s))yours++;
            // The YOUR COURSES heading appears only when there is at least one unclaimed saved
            // course or broken file; broken files are always listed there.
            if(yours+problems.Count>0){
                AddHeading("YOUR COURSES");
                foreach(var summary in saved)if(!shelf.Claims(summary))AddCourseCard(summary.Name,true,summary,null);
                foreach(var problem in problems)AddProblemCard(problem);}
            AddHeading("BUILT IN");
            foreach(var course in _designer.BuiltInCourses)AddCourseCard(course.name,false,null,course);
            if(shelf.Items.Count>0){
                AddHeading("FROM PUBLIC MAP DATA");
                AddHeadingNote("These courses were created from public map data (OpenStreetMap). They are not affiliated with or endorsed by any real course or club.");
                // An unsaved famous course gets an offer card; a saved one gets a normal saved
                // card for each of its saved summaries, tagged with the famous course.
                foreach(var item in shelf.Items)
                    if(!item.IsSaved)AddFamousCard(item.Course);
                    else foreach(var summary in item.Saved)AddCourseCard(summary.Name,true,summary,null,item.Course);}
            // Cleared so RefreshOffers repaints the freshly built import buttons instead of
            // trusting the cache.
            _offersShown=false;
            RefreshOffers();RefreshTags();
            if(selectedKey==null)return;
            foreach(var card in _cards)if((card.Key==selectedKey||(selectedFamousKey!=null&&card.FamousKey==selectedFamousKey))&&card.Focusable!=null){
                var button=card.Focusable;
                // Focus is deferred by 16 ms and re-checked, since the library may have been
                // hidden or covered in between.
                button.schedule.Execute(()=>{if(button.panel!=null&&IsShowing&&!Covered())button.Focus();}).ExecuteLater(16);
                break;}
        }
        void AddHeading(string text){var label=new Label(text){pickingMode=PickingMode.Ignore};label.AddToClassList("library-heading");_grid.Add(label);}
        void AddHeadingNote(string text){var label=new Label(text){pickingMode=PickingMode.Ignore};label.AddToClassList("library-heading-note");_grid.Add(label);}
        void AddCourseCard(string name,bool saved,CourseFileSummary summary,CourseSpec builtIn,FamousCourse famous=null){
            // Saved keys read "saved|<path>|<name>" and built-in keys "built-in||<name>", so two
            // saved files with the same name still get different keys.
            var card=new Card{Key=(saved?"saved|"+summary.FilePath:"built-in|")+"|"+name,CourseName=name,Saved=saved,Summary=summary,BuiltIn=builtIn,
                TagCourse=saved?new CourseSpec{name=name,downloadedFrom=summary.DownloadedFrom}:null,
                FamousKey=famous!=null?FamousKeyOf(famous):null};
            var button=new Button{name=CardClass};button.AddToClassList(CardClass);
            // A single click chooses the course; on a double click the first click has already
            // chosen it, so the handler below plays the one now on show.
            button.clicked+=()=>Choose(card);
            // a double click plays it
            button.RegisterCallback<ClickEvent>(evt=>{if(evt.clickCount==2)_designer.PlayCourseOnShow();});
            card.Root=button;card.Focusable=button;
            var picture=Part("library-card-picture");
            card.Image=Part("library-card-image");picture.Add(card.Image);
            // Precondition: a saved card needs a summary and a built-in card needs a spec, since
            // the other one is null here and below.
            if(saved?summary.IsSurveyed:builtIn.IsSurveyed)picture.Add(Text("MAP DATA","library-card-badge"));
            button.Add(picture);
            var body=Part("library-card-body");
            var title=Text(name.ToUpperInvariant(),"library-card-title");body.Add(title);
            // The place line is only for saved courses built from map data: the famous course's
            // own place when it came from the shelf, otherwise one derived from the address; an
            // empty place adds nothing.
            if(saved&&summary.IsSurveyed){var place=famous!=null?famous.Place:CourseCardText.Place(summary.Address,name);if(place.Length>0)body.Add(Text(place,"library-card-place"));}
            int holes=saved?summary.HoleCount:builtIn.holes.Count;
            int par=saved?summary.Par:builtIn.Par;
            double length=saved?summary.LengthMeters:builtIn.LengthMeters;
            body.Add(Text(CourseCardText.Facts(holes,par,length,_ui.Units),"library-card-facts"));
            var foot=Part("library-card-foot");
            card.Played=Text(string.Empty,"library-card-played");foot.Add(card.Played);
            if(saved){card.Tag=Text(string.Empty,"library-card-tag");card.Tag.style.display=DisplayStyle.None;foot.Add(card.Tag);}
            body.Add(foot);
            button.Add(body);
            _grid.Add(button);_cards.Add(card);
            // A cached texture is applied at once; otherwise the picture is requested and later
            // applied by OnPictureReady, which matches on name ignoring case.
            var texture=_pictures.Find(name);if(texture!=null){SetPicture(card,texture);return;}
            _pictures.Want(name,saved?summary.FilePath:null,builtIn);
        }
        void AddProblemCard(CourseFileProblem problem){
            // Problem cards have an empty name and no Played label, so they are never chosen and
            // get no last-played line.
            var card=new Card{Key="problem|"+problem.FilePath,CourseName=string.Empty,Problem=problem};
            // The root is a plain element, not a button, so focus and clicks go to the REMOVE
            // button only.
            var root=new VisualElement{name="library-card-problem"};root.AddToClassList(CardClass);root.AddToClassList(ProblemClass);
            var picture=Part("library-card-picture");
            picture.Add(Text("!","library-card-warning"));
            root.Add(picture);
            var body=Part("library-card-body");
            body.Add(Text(CourseCardText.ProblemTitle(problem.FileName),"library-card-title"));
            body.Add(Text(CourseCardText.ProblemLine(problem.Kind),"library-card-problem-text"));
            // Removing changes the designer's problem list, which the next Refresh picks up
            // through the signature.
            var remove=new Button(()=>_designer.RemoveCourseFile(problem)){name="library-card-remove",text="REMOVE"};
            remove.AddToClassList("library-card-remove");body.Add(remove);
            root.Add(body);
            card.Root=root;card.Focusable=remove;
            _grid.Add(root);_cards.Add(card);
        }
        void AddFamousCard(FamousCourse course){
            string key=FamousKeyOf(course);
            // ArmKey ties the two-press replace confirmation to this one offer.
            var card=new Card{Key=key,FamousKey=key,CourseName=string.Empty,Offer=course,ArmKey="replace|"+course.Key};
            var root=new VisualElement{name="library-card-famous"};root.AddToClassList(CardClass);root.AddToClassList(FamousClass);
            var picture=Part("library-card-picture");
            card.Image=Part("library-card-image");picture.Add(card.Image);
            picture.Add(Text(course.State,"library-card-state"));
            root.Add(picture);
            var body=Part("library-card-body");
            body.Add(Text(course.Name.ToUpperInvariant(),"library-card-title"));
            body.Add(Text(course.Place,"library-card-place"));
            body.Add(Text(CourseCardText.FamousFacts(course),"library-card-facts"));
            body.Add(Text(course.KnownFor,"library-card-known"));
            var foot=Part("library-card-foot");
            var import=new Button(()=>PressImport(card)){name="library-card-import",text="IMPORT"};
            import.AddToClassList("library-card-import");
            import.RegisterCallback<FocusOutEvent>(_=>_arm.Release(card.ArmKey));
            foot.Add(import);
            card.Status=Text(string.Empty,"library-card-tag");card.Status.style.display=DisplayStyle.None;foot.Add(card.Status);
            body.Add(foot);
            root.Add(body);
            card.Root=root;card.Focusable=import;card.Import=import;
            _grid.Add(root);_cards.Add(card);
            // Counted so RefreshOffers can return early when the grid holds no offers.
            _offers++;
            var reached=_pictures.FindFamous(course);
            if(reached!=null){SetPicture(card,reached);return;}
            _pictures.WantFamous(course);
        }
        void PressImport(Card card){
            var offer=card.Offer;var job=CourseImportWork.Current;
            // While any import job runs, a press only opens the import view, and not even that
            // when the state is OtherWork; no second import starts.
            if(job!=null){if(StateOf(card,job)!=FamousCardState.OtherWork)_designer.OpenImport();return;}
            double now=Time.unscaledTimeAsDouble;
            // If the name is taken, the first press only arms and shows a replace note; a second
            // press that the arm confirms falls through to the import.
            if(NameTaken(offer)&&!_arm.Confirms(card.ArmKey,now)){
                _arm.Arm(card.ArmKey,"REPLACE? PRESS AGAIN",CourseCardText.FamousReplaceNote(offer.Name),now);
                _designer.SetNote(_arm.Note);RefreshOffers();return;}
            _arm.Disarm();
            _designer.ImportFamous(offer);RefreshOffers();}
        static string FamousKeyOf(FamousCourse course)=>"famous|"+course.Key;
        /// <summary>Whether a saved course or a broken file already has the course's file name,
        /// or a saved course has its numbered name.</summary>
        bool NameTaken(FamousCourse course){
            // The "(1)" variant is checked against saved courses only, broken files only against
            // the plain file name; both use case-insensitive comparison.
            var numbered=CourseStore.FileNameFor(course.Name+" (1)");
            foreach(var s in _designer.Summaries)if(string.Equals(s.FileName,course.FileName,StringComparison.OrdinalIgnoreCase)||string.Equals(s.FileName,numbered,StringComparison.OrdinalIgnoreCase))return true;
            foreach(var p in _designer.Problems)if(string.Equals(p.FileName,course.FileName,StringComparison.OrdinalIgnoreCase))return true;
            return false;
        }
        /// <summary>
        /// The card's state comes from comparing the offer's reference and selector with the
        /// current job's, plus whether a job exists, is an import and is waiting.
        /// </summary>
        static FamousCardState StateOf(Card card,ImportJob job)=>
            CourseCardText.FamousState(card.Offer.Reference,job!=null,
                job!=null&&job.Kind==ImportJobKind.Import,job?.Reference,job!=null&&job.IsWaiting,
                card.Offer.Selector,job?.Selector);
        void RefreshOffers(){
            // The arm expires here on every call, even when there are no offers to paint.
            _arm.Expire(Time.unscaledTimeAsDouble);
            if(_offers==0)return;
            var job=CourseImportWork.Current;
            // Percent is the floored job fraction, e.g. 0.427 gives 42, and -1 when no job runs;
            // the arm key joins the cache test so arming or expiring repaints the labels.
            int percent=job!=null?Mathf.FloorToInt(job.Progress.Fraction*100):-1;bool waiting=job!=null&&job.IsWaiting;string arm=_arm.Key;
            if(_offersShown&&ReferenceEquals(job,_offersJob)&&percent==_offersPercent&&waiting==_offersWaiting&&
               string.Equals(arm,_offersArmed,StringComparison.Ordinal))return;
            _offersShown=true;_offersJob=job;_offersPercent=percent;_offersWaiting=waiting;_offersArmed=arm;
            string busyNote=job!=null?CourseCardText.FamousBusy(job.Kind):string.Empty;
            foreach(var card in _cards){
                if(card.Offer==null||card.Import==null)continue;
                var state=StateOf(card,job);
                // An armed card shows the arm's prompt only while it is still a plain offer;
                // otherwise the label follows the state and percent.
                string label=state==FamousCardState.Offer&&_arm.Holds(card.ArmKey)?_arm.Label:CourseCardText.FamousButton(state,percent);
                // The text is only assigned when it differs, since this can run every frame during
                // an import.
                if(!string.Equals(card.Import.text,label,StringComparison.Ordinal))card.Import.text=label;
                // OtherWork disables the button and shows the busy note for the running job's
                // kind; every other state hides the note.
                card.Import.SetEnabled(state!=FamousCardState.OtherWork);
                bool shows=state==FamousCardState.OtherWork;
                card.Status.text=shows?busyNote:string.Empty;
                card.Status.style.display=shows?DisplayStyle.Flex:DisplayStyle.None;}
        }
        /// <summary>
        /// Parts ignore picking so clicks fall through to the card's button.
        /// </summary>
        static VisualElement Part(string className){var v=new VisualElement{pickingMode=PickingMode.Ignore};v.AddToClassList(className);return v;}
        /// <summary>
        /// Rich text is off so course names and places are shown literally, never read as markup.
        /// </summary>
        static Label Text(string text,string className){var label=new Label(text){pickingMode=PickingMode.Ignore};label.enableRichText=false;label.AddToClassList(className);return label;}
        // -- per frame ----------------------------------------------------
        void RefreshLines(){
            // Runs on every Refresh; a null recent list still passes null to LastPlayed, and an
            // empty result hides the line. Cards without a Played label are skipped.
            var recent=_designer.Recent;var now=DateTime.UtcNow;
            foreach(var card in _cards){if(card.Played==null)continue;
                string text=CourseCardText.LastPlayed(recent?.LastPlayed(card.CourseName),now);
                card.Played.text=text;card.Played.style.display=text.Length>0?DisplayStyle.Flex:DisplayStyle.None;}
        }
        // -- selection, preview and keys ----------------------------------
        void Choose(Card card){
            // Problem cards have no click handler on their root, so this guard only matters if
            // Choose is reached another way.
            if(card.Problem!=null)return;
            // Play gets focus only when the designer reports the course was shown.
            if(card.Saved?_designer.ShowSavedCourse(card.Summary):_designer.ShowBuiltInCourse(card.BuiltIn))FocusPlay(16);
        }
        void OnPictureReady(string courseName,Texture2D texture){
            // Every matching course card gets the texture, so a name listed in more than one
            // section updates all its cards.
            foreach(var card in _cards)if(card.Problem==null&&card.Offer==null&&string.Equals(card.CourseName,courseName,StringComparison.OrdinalIgnoreCase))SetPicture(card,texture);
        }
        void OnFamousPictureReady(string key,Texture2D texture){
            foreach(var card in _cards)if(card.Offer!=null&&string.Equals(card.Offer.Key,key,StringComparison.Ordinal))SetPicture(card,texture);
        }
        static void SetPicture(Card card,Texture2D texture){
            // Problem cards have no image part, and a missing texture leaves the card unchanged.
            if(card.Image==null||texture==null)return;
            card.Image.style.backgroundImage=new StyleBackground(texture);
            card.Image.AddToClassList(ImageReadyClass);
        }
        void ScrollToSelected(){
            if(_grid==null)return;
            // Scrolling waits 60 ms and first checks that the chosen card is still in the grid,
            // since a rebuild may have replaced it.
            _grid.schedule.Execute(()=>{
                var card=SelectedCard();
                if(card!=null&&_grid.contentContainer.Contains(card.Root))_grid.ScrollTo(card.Root);
            }).ExecuteLater(60);
        }
        /// <summary>
        /// A cover counts only when both its inline and resolved display are visible; the tee
        /// picker also counts as a cover.
        /// </summary>
        bool Covered(){ foreach(var cover in _covers)if(cover!=null&&cover.resolvedStyle.display!=DisplayStyle.None&&cover.style.display!=DisplayStyle.None)return true;
            return _designer.IsTeePickerShowing;}
        /// <summary>
        /// Runs each frame while showing: if nothing visible holds focus, Play takes it when
        /// enabled, else the first enabled card.
        /// </summary>
        void KeepFocus(){
            if(_play==null||Covered())return;
            if(_root.panel?.focusController?.focusedElement is VisualElement focused&&Displayed(focused))return;
            if(_play.enabledInHierarchy)_play.Focus();else FirstCard()?.Focus();
        }
        Button FirstCard(){foreach(var card in _cards)if(card.Focusable!=null&&card.Focusable.enabledInHierarchy)return card.Focusable;return null;}
        Card FocusedCard(){if(_root?.panel?.focusController?.focusedElement is not VisualElement focused)return null;
            foreach(var card in _cards)if(card.Focusable==focused)return card;return null;}
        /// <summary>
        /// Walks up the ancestors; any hidden one makes the element not displayed, and the walk
        /// stops at the overlay since nothing above it matters.
        /// </summary>
        bool Displayed(VisualElement element){
            for(var scan=element;scan!=null;scan=scan.parent){
                if(scan.style.display==DisplayStyle.None||scan.resolvedStyle.display==DisplayStyle.None)return false;
                if(scan==_ui.Overlay)return true;}
            return true;}
        /// <summary>
        /// Replaces the default arrow and pad navigation with a search over every enabled,
        /// focusable, displayed button in the library.
        /// </summary>
        void OnNavigate(NavigationMoveEvent evt){
            if(!IsShowing||Covered())return;
            if(_root.panel?.focusController?.focusedElement is not Button focused||!_root.Contains(focused))return;
            _stops.Clear();_boxes.Clear();
            foreach(var button in _root.Query<Button>().ToList())
                if(button.enabledInHierarchy&&button.focusable&&Displayed(button)){_stops.Add(button);_boxes.Add(button.worldBound);}
            int from=_stops.IndexOf(focused);
            // The event is stopped before the index check, so default navigation never runs, even
            // when the focused button is not in the list.
            evt.StopPropagation();_root.focusController?.IgnoreEvent(evt);
            if(from<0)return;
            // From a button outside the grid, up lands on the chosen card first.
            if(evt.direction==NavigationMoveEvent.Direction.Up&&_grid!=null&&!_grid.Contains(focused)){
                var selected=SelectedCard();
                // Example: from Play, pressing up goes to the chosen card, not to whichever card
                // lies nearest above.
                if(selected!=null&&selected.Focusable!=null&&_stops.Contains(selected.Focusable)){selected.Focusable.Focus();return;}}
            // Nearest picks an index into _stops from the parallel rectangles; -1 leaves focus
            // where it is.
            int next=MenuNav.Nearest(from,_boxes,evt.direction);
            if(next>=0)_stops[next].Focus();
        }
        /// <summary>
        /// Returns the first card that IsOnShow accepts, or null when nothing on show has a card.
        /// </summary>
        Card SelectedCard(){var shown=_designer.Course;bool saved=_designer.IsSaved;foreach(var card in _cards)if(IsOnShow(card,shown,saved))return card;return null;}
        /// <summary>
        /// One record for every card kind: Problem set means a broken file, Offer set means a
        /// famous offer, otherwise a course card with Summary when saved or BuiltIn when not.
        /// </summary>
        sealed class Card {
            public string Key,CourseName;
            public bool Saved;
            public CourseFileSummary Summary; public CourseSpec BuiltIn; public CourseFileProblem Problem;
            public VisualElement Root; public Button Focusable; public VisualElement Image;
            public Label Played; public Label Tag; public CourseSpec TagCourse;
            public string FamousKey; public FamousCourse Offer; public string ArmKey;
            public Button Import; public Label Status;
        }
    }
}
