/*
 * Builds the UI Toolkit screens for editing a golfer's outfit: a catalog editor wired to an edit
 * session, and a separate interactive preview panel. Build owns a local Render that clears and
 * rebuilds the tab, tool, lock and catalog containers from the session each time, restoring the
 * previous scroll offset and focus afterwards. Catalog picks are routed through edit, which
 * applies the change in the session, turns off the preview comparison, calls the caller's changed
 * callback and rebuilds. Preview drives a render-texture view by pointer and wheel input and keeps
 * its labels in step with the preview by polling every 100 ms. The remaining helpers create the
 * rows, item grids, swatches and buttons, giving each button a predictable name that the focus
 * restore looks up.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    internal static class OutfitEditor
    {
        /// <summary>
        /// Style class shared by every colour swatch button built in Swatches.
        /// </summary>
        const string SwatchClass = "outfit-swatch";
        /// <summary>
        /// Static, so every editor built by this class shares one generator for RANDOMIZE.
        /// </summary>
        static readonly System.Random s_random = new System.Random();

        /// <summary>
        /// Returns the editor root after one initial Render; preview may be null, and each use of
        /// it in here checks for that, while changed is called after every action that clears the
        /// comparison.
        /// </summary>
        public static VisualElement Build(GolferWardrobe wardrobe, OutfitEditSession session, GolferPreview preview, Action changed)
        {
            var editor = new VisualElement();
            editor.AddToClassList("outfit-editor");
            // Captured once; each Render reads the displayed values from this object, and the
            // garment setters below write to it directly.
            var outfit = session.Outfit;

            var title = new Label("MAKE IT YOURS");
            title.AddToClassList("outfit-title");
            editor.Add(title);

            var tabs = new VisualElement();
            tabs.AddToClassList("outfit-tabs");
            editor.Add(tabs);
            var tools = new VisualElement();
            tools.AddToClassList("outfit-tools");
            editor.Add(tools);
            var locks = new VisualElement();
            locks.AddToClassList("outfit-locks");
            editor.Add(locks);
            var content = new ScrollView(ScrollViewMode.Vertical)
            {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden
            };
            content.AddToClassList("outfit-catalog");
            editor.Add(content);

            // Status text for the looks view; it persists across rebuilds, and undo, redo and the
            // look actions replace it.
            string libraryNote = "Keep up to 12 complete looks for this player. SAVE keeps your library between sessions.";

            // Ends any before/after comparison so the preview shows the edited outfit again, then
            // tells the owner that something changed.
            Action clearComparison = () =>
            {
                if (preview != null) preview.Comparing = false;
                changed();
            };

            // Picks the camera framing from what is being edited: Clothing with slot 2 (shoes)
            // gives Feet, slots 0 and 1 give Body, and any other category gives Face; zoom is
            // reset each time.
            Action frameForManualEdit = () =>
            {
                if (preview == null) return;
                preview.View = session.Category == OutfitCategory.Clothing
                    ? session.ClothingSlot == 2
                        ? GolferPreview.Framing.Feet
                        : GolferPreview.Framing.Body
                    : GolferPreview.Framing.Face;
                preview.ResetZoom();
            };
            // Declared before it is assigned so the change lambda can refer to it; change reads
            // edit only when invoked, which is after the assignment below.
            Action<Action<GolferOutfit>> edit = null;
            // Adapts a parameterless mutation for edit, ignoring the outfit argument; Garment uses
            // it with setters that close over the captured outfit.
            Action<Action> change = mutation => edit(o => mutation());
            edit = mutation =>
            {
                // Session first, then comparison and notification, then Render, so the rebuilt
                // buttons show the new state.
                session.Edit(mutation);
                clearComparison();
                Render();
            };

            void Render()
            {
                // Clear destroys the current elements, so the focused element's name and the
                // scroll offset are read first and reapplied at the end by name lookup in the new
                // tree.
                string focused = (editor.panel?.focusController.focusedElement as VisualElement)?.name;
                var preservedScroll = content.scrollOffset;
                tabs.Clear();
                tools.Clear();
                locks.Clear();
                content.Clear();
                // One category tab and one lock toggle per enum value, in enum order.
                foreach (OutfitCategory category in Enum.GetValues(typeof(OutfitCategory)))
                {
                    var selected = category;
                    // A tab shows as selected only while the looks library is closed and its
                    // category is the current one.
                    var tab = Choice(category.ToString().ToUpperInvariant(), !session.ShowingLooks && session.Category == category, () =>
                    {
                        session.ShowingLooks = false;
                        session.Category = selected;
                        // Zeroing scroll before Render means the offset Render saves at its start
                        // is zero, so the new category opens at the top.
                        content.scrollOffset = Vector2.zero;
                        frameForManualEdit();
                        Render();
                    });
                    tab.name = "category-" + category;
                    tabs.Add(tab);
                    // The label and selected state both follow IsLocked, so the toggle reads
                    // "LOCKED · " while on and "LOCK · " while off.
                    var toggle = Choice((session.IsLocked(category) ? "LOCKED · " : "LOCK · ") + category.ToString().ToUpperInvariant(), session.IsLocked(category), () =>
                    {
                        session.ToggleLock(selected);
                        Render();
                    });
                    toggle.name = "lock-" + category;
                    toggle.tooltip = "Keep " + category.ToString().ToLowerInvariant() + " when randomizing. Manual edits still work.";
                    locks.Add(toggle);
                }
                // Lock toggles apply only to editing, so they are hidden while the library is
                // open.
                locks.style.display = session.ShowingLooks ? DisplayStyle.None : DisplayStyle.Flex;
                var undo = Tool("UNDO", () =>
                {
                    session.Undo();
                    libraryNote = "Last change undone. SAVE keeps your current library.";
                    clearComparison();
                    Render();
                });
                undo.name = "outfit-undo";
                // Enabled state is taken from the session on every rebuild, so it follows each
                // undo, redo and edit.
                undo.SetEnabled(session.CanUndo);
                tools.Add(undo);
                var redo = Tool("REDO", () =>
                {
                    session.Redo();
                    libraryNote = "Last change restored. SAVE keeps your current library.";
                    clearComparison();
                    Render();
                });
                redo.name = "outfit-redo";
                redo.SetEnabled(session.CanRedo);
                tools.Add(redo);

                // Randomizing and resetting act on the outfit, so they are offered only outside
                // the looks library.
                if (!session.ShowingLooks)
                {
                    tools.Add(Tool("RANDOMIZE", () =>
                    {
                        // The session receives the wardrobe's shuffle as a delegate along with the
                        // shared generator.
                        session.RandomizeCoordinated(o => wardrobe.Shuffle(o, s_random), s_random);
                        clearComparison();
                        Render();
                    }));
                    tools.Add(Tool("RESET CATEGORY", () =>
                    {
                        // Passes the wardrobe's FitTo as a delegate to the session's reset.
                        session.ResetCategory(wardrobe.FitTo);
                        clearComparison();
                        Render();
                    }));
                }
                var library = Tool(session.ShowingLooks ? "BACK TO EDITING" : "MY LOOKS", () =>
                {
                    // Toggles between library and editing and starts the new view scrolled to the
                    // top.
                    session.ShowingLooks = !session.ShowingLooks;
                    content.scrollOffset = Vector2.zero;
                    Render();
                });
                library.name = "outfit-library";
                MenuPart.Select(library, session.ShowingLooks);
                tools.Add(library);

                // Any body value other than "female" is treated as male for offering items and
                // choosing thumbnails.
                bool female = outfit.body == "female";
                if (session.ShowingLooks)
                {
                    // The limit of 12 is written into the header text here, matching the library
                    // note above.
                    var header = new Label("MY LOOKS · " + session.Looks.Count + " / " + 12);
                    header.AddToClassList("setting-label");
                    content.Add(header);
                    // Length is capped at 24 characters; each keystroke writes LookName without
                    // rebuilding, so typing is not interrupted by Render.
                    var nameField = new TextField("NAME THIS LOOK")
                    {
                        value = session.LookName,
                        maxLength = 24,
                        name = "outfit-look-name"
                    };
                    nameField.AddToClassList("outfit-look-name");
                    nameField.RegisterValueChangedCallback(change => session.LookName = change.newValue);
                    // The text-entry flag is raised on focus and cleared on focus loss or detach,
                    // so it is also cleared when a rebuild removes the field.
                    nameField.RegisterCallback<FocusInEvent>(_ => GameInput.TextEntryActive = true);
                    nameField.RegisterCallback<FocusOutEvent>(_ => GameInput.TextEntryActive = false);
                    nameField.RegisterCallback<DetachFromPanelEvent>(_ => GameInput.TextEntryActive = false);
                    content.Add(nameField);
                    // Enter or keypad Enter adds the look, and stopping propagation keeps the key
                    // from reaching handlers on parent elements.
                    nameField.RegisterCallback<KeyDownEvent>(key =>
                    {
                        if (key.keyCode == KeyCode.Return || key.keyCode == KeyCode.KeypadEnter)
                        {
                            AddCurrentLook();
                            key.StopPropagation();
                        }
                    });
                    var add = Tool("ADD CURRENT LOOK", () => AddCurrentLook());
                    add.name = "outfit-look-add";
                    add.AddToClassList("outfit-look-add");
                    content.Add(add);
                    var status = new Label(libraryNote);
                    // Rich text is off so names and session messages are shown literally rather
                    // than parsed as markup.
                    status.enableRichText = false;
                    status.AddToClassList("setting-note");
                    content.Add(status);
                    if (session.Looks.Count == 0)
                    {
                        var empty = new Label("Your collection starts here. Give your current golfer a name above, then add the look.");
                        empty.AddToClassList("outfit-empty");
                        content.Add(empty);
                    }
                    // index is copied per card so each button acts on its own look; button names
                    // carry the index, so after a removal the focus restore lands on whatever card
                    // now has that index.
                    for (int i = 0; i < session.Looks.Count; i++)
                    {
                        int index = i;
                        var look = session.Looks[i];
                        var card = new VisualElement();
                        card.AddToClassList("outfit-look-card");
                        var lookTitle = new Label(look.name);
                        lookTitle.enableRichText = false;
                        lookTitle.AddToClassList("outfit-look-title");
                        card.Add(lookTitle);
                        card.Add(ColorStrip(look.outfit.topColor, look.outfit.bottomColor, look.outfit.shoesColor, look.outfit.hatColor));
                        var detail = new Label((look.outfit.body == "female" ? "FEMALE · " : "MALE · ") + wardrobe.Summary(look.outfit));
                        detail.enableRichText = false;
                        detail.AddToClassList("setting-note");
                        card.Add(detail);
                        var actions = new VisualElement();
                        actions.AddToClassList("outfit-look-actions");
                        // "WEARING" marks the look whose Key equals the current outfit's Key; the
                        // button stays clickable either way.
                        var use = Tool(look.outfit.Key == outfit.Key ? "WEARING" : "USE LOOK", () =>
                        {
                            session.ApplyLook(index, wardrobe.FitTo);
                            clearComparison();
                            libraryNote = "Look applied. You can undo it or keep editing.";
                            // Applying a whole look switches to full-body framing so all of it is
                            // visible.
                            if (preview != null) { preview.View = GolferPreview.Framing.Body; preview.ResetZoom(); }
                            Render();
                        });
                        use.name = "look-use-" + i;
                        actions.Add(use);
                        var update = Tool("UPDATE", () =>
                        {
                            session.UpdateLook(index);
                            libraryNote = "Look updated from your current golfer. UNDO restores the previous version.";
                            clearComparison();
                            Render();
                        });
                        update.name = "look-update-" + i;
                        // UPDATE is disabled when the stored look already matches the current
                        // outfit's Key.
                        update.SetEnabled(look.outfit.Key != outfit.Key);
                        actions.Add(update);
                        var remove = Tool("REMOVE", () =>
                        {
                            session.RemoveLook(index);
                            libraryNote = "Look removed from your draft library. UNDO brings it back.";
                            clearComparison();
                            Render();
                        });
                        remove.name = "look-remove-" + i;
                        actions.Add(remove);
                        card.Add(actions);
                        content.Add(card);
                    }
                }
                else if (session.Category == OutfitCategory.Appearance)
                {
                    // Changing body also calls FitTo on the same outfit inside the edit, so one
                    // undo step covers both.
                    content.Add(Row("BODY", null, Choices(new[]
                    {
                        Choice("MALE", !female, () => edit(o => { o.body = "male"; wardrobe.FitTo(o); })),
                        Choice("FEMALE", female, () => edit(o => { o.body = "female"; wardrobe.FitTo(o); }))
                    })));
                    content.Add(Row("SKIN TONE", ColourName(wardrobe.skinTones, outfit.skin), Swatches(wardrobe.skinTones, outfit.skin, c => edit(o => o.skin = c))));
                }
                else if (session.Category == OutfitCategory.Hair)
                {
                    content.Add(Row("HAIRSTYLE", null, Items(wardrobe.hair, female, outfit.hair, id => edit(o => o.hair = id))));
                    // Shows the tucked-hair note only for cap or bucket hats, when some hair is
                    // chosen and GolferHat reports it does not hang below the hat.
                    if ((outfit.hat == "cap" || outfit.hat == "bucket") && outfit.hair != "none" && !GolferHat.HangsBelow(outfit.hair))
                    {
                        var note = new Label("Hair is tucked under this hat. Remove it, choose a visor, or choose a long style that falls below it to see the hair.");
                        note.AddToClassList("setting-note");
                        content.Add(note);
                    }
                    content.Add(Row("HAIR COLOR", ColourName(wardrobe.hairColours, outfit.hairColor), Swatches(wardrobe.hairColours, outfit.hairColor, c => edit(o => o.hairColor = c))));
                    // The facial hair row appears only when more than one option is offered for
                    // this body; with one or none it is left out.
                    if (GolferWardrobe.Offered(wardrobe.facialHair, female).Count > 1)
                        content.Add(Row("FACIAL HAIR", null, Items(wardrobe.facialHair, female, outfit.facialHair, id => edit(o => o.facialHair = id))));
                }
                else if (session.Category == OutfitCategory.Clothing)
                {
                    var choices = new VisualElement();
                    choices.AddToClassList("outfit-tabs");
                    // Slot indices 0, 1 and 2 follow this array order, and frameForManualEdit
                    // relies on 2 meaning shoes.
                    string[] names = { "TOPS", "BOTTOMS", "SHOES" };
                    for (int slot = 0; slot < names.Length; slot++)
                    {
                        var selectedSlot = slot;
                        choices.Add(Choice(names[slot], session.ClothingSlot == slot, () =>
                        {
                            session.ClothingSlot = selectedSlot;
                            frameForManualEdit();
                            Render();
                        }));
                    }
                    content.Add(choices);
                    // Each garment row reads the captured outfit's item and colour and writes back
                    // through change, so picks still pass through edit and get a Render.
                    if (session.ClothingSlot == 0)
                        content.Add(Garment("TOP", wardrobe, wardrobe.tops, female, outfit.top, outfit.topColor, v => outfit.top = v, v => outfit.topColor = v, change));
                    else if (session.ClothingSlot == 1)
                        content.Add(Garment("BOTTOMS", wardrobe, wardrobe.bottoms, female, outfit.bottom, outfit.bottomColor, v => outfit.bottom = v, v => outfit.bottomColor = v, change));
                    else
                        content.Add(Garment("SHOES", wardrobe, wardrobe.shoes, female, outfit.shoes, outfit.shoesColor, v => outfit.shoes = v, v => outfit.shoesColor = v, change));

                    // The foldout's open state is stored in the session so it survives each
                    // rebuild.
                    var palettes = new Foldout
                    {
                        text = "COORDINATED COLORS",
                        value = session.ShowPalettes
                    };
                    palettes.AddToClassList("outfit-palettes");
                    palettes.RegisterValueChangedCallback(change => session.ShowPalettes = change.newValue);
                    var paletteNote = new Label("Applies tintable clothing and hat colors. Skin, hair and garment choices stay the same.");
                    paletteNote.AddToClassList("setting-note");
                    palettes.Add(paletteNote);
                    var grid = new VisualElement();
                    grid.AddToClassList("outfit-palette-grid");
                    foreach (var selectedPalette in OutfitPalette.All)
                    {
                        var palette = selectedPalette;
                        // Tool would name every palette card "tool-" because the text is empty, so
                        // the next line replaces it with a name unique to each palette.
                        var card = Tool(string.Empty, () => edit(o => palette.Apply(o, true, true)));
                        card.name = "palette-" + palette.Name;
                        card.AddToClassList("outfit-palette");
                        card.Add(ColorStrip(palette.Top, palette.Bottom, palette.Shoes, palette.Hat));
                        card.Add(new Label(palette.Name) { pickingMode = PickingMode.Ignore });
                        grid.Add(card);
                    }
                    palettes.Add(grid);
                    content.Add(palettes);
                }
                else
                {
                    // The final branch covers whichever category is not Appearance, Hair or
                    // Clothing, and shows the hat choices.
                    content.Add(Row("HATS", null, Items(wardrobe.hats, female, outfit.hat, id => edit(o => o.hat = id))));
                    if (outfit.hat == "cap" || outfit.hat == "bucket")
                    {
                        var note = new Label("Hair tucks under closed hats; your hairstyle returns when the hat comes off.");
                        note.AddToClassList("setting-note");
                        content.Add(note);
                    }
                    // Hat colour is offered only when some hat is worn.
                    if (outfit.hat != "none")
                        content.Add(Row("HAT COLOR", ColourName(wardrobe.garmentColours, outfit.hatColor), Swatches(wardrobe.garmentColours, outfit.hatColor, c => edit(o => o.hatColor = c))));
                }

                // Reapplies the scroll saved at the start of Render and refocuses the element that
                // had focus, if an element with the same name exists again.
                content.scrollOffset = preservedScroll;
                if (!string.IsNullOrEmpty(focused))
                    editor.Q<VisualElement>(focused)?.Focus();
            }

            Render();
            // session.AddLook returns null on success or a message on failure; a failure message
            // replaces the note and leaves the comparison alone, and Render runs in both cases to
            // show the note.
            void AddCurrentLook()
            {
                string failure = session.AddLook(session.LookName);
                libraryNote = failure ?? "Look added to your draft library. SAVE keeps it; UNDO reverses the addition.";
                if (failure == null)
                    clearComparison();
                Render();
            }
            // Sets the initial camera framing from the session's category and slot before the
            // editor is returned.
            frameForManualEdit();
            return editor;
        }

        /// <summary>
        /// One child element per colour, in argument order; a value that does not parse leaves its
        /// child without a background, and picking is ignored so clicks reach the enclosing card or
        /// button.
        /// </summary>
        static VisualElement ColorStrip(params string[] colors)
        {
            var strip = new VisualElement { pickingMode = PickingMode.Ignore };
            strip.AddToClassList("outfit-color-strip");
            foreach (string value in colors)
            {
                var color = new VisualElement { pickingMode = PickingMode.Ignore };
                if (UmaBody.TryParse(value, out Color parsed)) color.style.backgroundColor = parsed;
                strip.Add(color);
            }
            return strip;
        }

        /// <summary>
        /// Unlike Build, this dereferences preview directly, so it needs a non-null preview.
        /// </summary>
        public static VisualElement Preview(GolferPreview preview)
        {
            var root = new VisualElement { name = "outfit-preview" };
            root.AddToClassList("outfit-preview");
            var view = new VisualElement();
            view.AddToClassList("outfit-preview-view");
            if (preview.Texture is RenderTexture texture)
                view.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(texture));
            view.RegisterCallback<GeometryChangedEvent>(e =>
            {
                // Renders at 1.5 times the on-screen size, e.g. a 400 by 300 rect requests 600 by
                // 450; the background is rebound only when Resize returns true and a render
                // texture is available.
                int width = Mathf.RoundToInt(e.newRect.width * 1.5f);
                int height = Mathf.RoundToInt(e.newRect.height * 1.5f);
                if (width > 0 && height > 0 && preview.Resize(width, height) && preview.Texture is RenderTexture resized)
                    view.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(resized));
            });
            var dressing = new Label("Dressing the golfer...") { pickingMode = PickingMode.Ignore };
            dressing.AddToClassList("outfit-preview-note");
            view.Add(dressing);
            var compareBadge = new Label("BEFORE YOUR EDITS") { pickingMode = PickingMode.Ignore };
            compareBadge.AddToClassList("outfit-compare-badge");
            compareBadge.style.display = DisplayStyle.None;
            view.Add(compareBadge);
            root.Add(view);
            // Drag state kept between pointer events: whether a rotation drag is active and the
            // last pointer x.
            bool turning = false;
            float from = 0;
            view.RegisterCallback<PointerDownEvent>(e =>
            {
                turning = true;
                from = e.position.x;
                // Capturing the pointer keeps move and up events coming to the view while the
                // pointer is outside it.
                PointerCaptureHelper.CapturePointer(view, e.pointerId);
                e.StopPropagation();
            });
            view.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (!turning || !PointerCaptureHelper.HasPointerCapture(view, e.pointerId)) return;
                // Turn amount is 0.6 per pixel, negated, and from is updated each move, so a 50 px
                // move right calls Turn(-30) once.
                preview.Turn(-(e.position.x - from) * 0.6f);
                from = e.position.x;
            });
            view.RegisterCallback<PointerUpEvent>(e =>
            {
                turning = false;
                if (PointerCaptureHelper.HasPointerCapture(view, e.pointerId))
                    PointerCaptureHelper.ReleasePointer(view, e.pointerId);
            });
            // Losing capture ends the drag even without a pointer-up.
            view.RegisterCallback<PointerCaptureOutEvent>(_ => turning = false);
            // The wheel zooms the preview, and stopping propagation keeps parent scroll views from
            // also scrolling.
            view.RegisterCallback<WheelEvent>(e => { preview.Zoom(e.delta.y); e.StopPropagation(); });
            var hint = new Label("Drag to rotate · Scroll to zoom");
            hint.AddToClassList("outfit-preview-hint");
            root.Add(hint);

            var controls = new VisualElement();
            controls.AddToClassList("outfit-preview-controls");
            // Both buttons are declared first so each click lambda can pass both of them to Frame.
            Button body = null;
            Button face = null;
            body = Choice("FULL BODY", preview.View == GolferPreview.Framing.Body, () => Frame(preview, GolferPreview.Framing.Body, body, face));
            face = Choice("FACE", preview.View == GolferPreview.Framing.Face, () => Frame(preview, GolferPreview.Framing.Face, body, face));
            controls.Add(Tool("TURN LEFT", () => preview.Turn(45)));
            controls.Add(body);
            controls.Add(face);
            controls.Add(Tool("TURN RIGHT", () => preview.Turn(-45)));
            root.Add(controls);

            var positions = new VisualElement();
            positions.AddToClassList("outfit-preview-controls");
            positions.Add(Tool("FRONT", () => preview.FaceFront(false)));
            positions.Add(Tool("BACK", () => preview.FaceFront(true)));
            positions.Add(Tool("SHOES", () => { preview.View = GolferPreview.Framing.Feet; preview.ResetZoom(); }));
            // Passes the preview's ResetView method itself as the click action.
            positions.Add(Tool("RESET VIEW", preview.ResetView));
            root.Add(positions);

            var comparison = Tool("COMPARE · BEFORE", () => preview.Comparing = !preview.Comparing);
            comparison.name = "outfit-compare";
            comparison.AddToClassList("outfit-lighting");
            root.Add(comparison);
            var lighting = Tool("LIGHTING · STUDIO", () => preview.Daylight = !preview.Daylight);
            lighting.AddToClassList("outfit-lighting");
            root.Add(lighting);
            // Polling every 100 ms keeps the labels, selection marks and badge matched to preview
            // state that the editor, Frame or the preview itself may change.
            root.schedule.Execute(() =>
            {
                if (preview == null) return;
                dressing.style.display = preview.Dressed ? DisplayStyle.None : DisplayStyle.Flex;
                MenuPart.Select(body, preview.View == GolferPreview.Framing.Body);
                MenuPart.Select(face, preview.View == GolferPreview.Framing.Face);
                lighting.text = preview.Daylight ? "LIGHTING · DAYLIGHT" : "LIGHTING · STUDIO";
                comparison.text = preview.Comparing ? "RETURN TO YOUR EDITS" : "COMPARE · BEFORE";
                // The compare button stays enabled while comparing, even when CanCompare is false,
                // so the user can always return to their edits.
                comparison.SetEnabled(preview.CanCompare || preview.Comparing);
                MenuPart.Select(comparison, preview.Comparing);
                compareBadge.style.display = preview.Comparing ? DisplayStyle.Flex : DisplayStyle.None;
            }).Every(100);
            return root;
        }

        /// <summary>
        /// Sets framing and zoom, and marks the buttons straight away instead of waiting for the
        /// next poll.
        /// </summary>
        static void Frame(GolferPreview preview, GolferPreview.Framing framing, Button body, Button face)
        {
            preview.View = framing;
            preview.ResetZoom();
            MenuPart.Select(body, framing == GolferPreview.Framing.Body);
            MenuPart.Select(face, framing == GolferPreview.Framing.Face);
        }

        /// <summary>
        /// Builds one garment row; the colour name and swatches appear only when the picked item is
        /// tinted and is not "none".
        /// </summary>
        static VisualElement Garment(string label, GolferWardrobe wardrobe, GolferWardrobe.Item[] items, bool female, string id, string colour, Action<string> setItem, Action<string> setColour, Action<Action> change)
        {
            var item = GolferWardrobe.Pick(items, id, female);
            bool tinted = item != null && item.IsTinted && item.id != "none";
            // Item picks and colour picks both go through change, so each is a separate edit.
            var row = Row(label, tinted ? ColourName(wardrobe.garmentColours, colour) : null,
                Items(items, female, id, picked => change(() => setItem(picked))));
            if (tinted)
            {
                var swatches = Swatches(wardrobe.garmentColours, colour, c => change(() => setColour(c)));
                swatches.style.marginTop = 6;
                row.Add(swatches);
            }
            return row;
        }

        /// <summary>
        /// The heading reads label followed by " · " and detail, or just label when detail is null
        /// or empty.
        /// </summary>
        static VisualElement Row(string label, string detail, VisualElement choices)
        {
            var row = new VisualElement();
            row.AddToClassList("setting-row");
            row.AddToClassList("setting-row--stacked");
            row.AddToClassList("outfit-row");
            var heading = new Label(string.IsNullOrEmpty(detail) ? label : label + " · " + detail);
            heading.AddToClassList("setting-label");
            row.Add(heading);
            row.Add(choices);
            return row;
        }

        /// <summary>
        /// One button per item offered for the body; the highlight follows the item Pick returns
        /// for id, so it is matched on that item's id rather than on id directly.
        /// </summary>
        static VisualElement Items(GolferWardrobe.Item[] items, bool female, string id, Action<string> picked)
        {
            var selected = GolferWardrobe.Pick(items, id, female);
            var buttons = new List<Button>();
            foreach (var item in GolferWardrobe.Offered(items, female))
            {
                var itemId = item.id;
                bool selectedItem = selected != null && selected.id == itemId;
                var button = Choice(string.Empty, selectedItem, () => picked(itemId));
                // Slot and id make the name distinct per item, which the focus restore in Render
                // depends on since the button text is empty.
                button.name = "item-" + item.slot + "-" + itemId;
                button.tooltip = item.displayName;
                button.AddToClassList("outfit-item");
                var sprite = female ? item.femaleThumbnail : item.maleThumbnail;
                var art = new VisualElement { pickingMode = PickingMode.Ignore };
                art.AddToClassList("outfit-item-art");
                // A body-specific thumbnail is used when present; otherwise the art is drawn by
                // OutfitItemArt.
                if (sprite != null) art.style.backgroundImage = new StyleBackground(sprite);
                else OutfitItemArt.DrawOn(art, item);
                button.Add(art);
                var label = new Label(item.displayName) { pickingMode = PickingMode.Ignore };
                label.AddToClassList("outfit-item-label");
                button.Add(label);
                var status = new Label(selectedItem ? "EQUIPPED" : "TRY ON") { pickingMode = PickingMode.Ignore };
                status.AddToClassList("outfit-item-status");
                button.Add(status);
                buttons.Add(button);
            }
            return Choices(buttons.ToArray());
        }

        static VisualElement Choices(Button[] buttons)
        {
            var choices = new VisualElement();
            choices.AddToClassList("outfit-choices");
            foreach (var button in buttons) choices.Add(button);
            return choices;
        }

        /// <summary>
        /// The name is built from the text, so buttons with empty text share a name unless the
        /// caller renames them, as Items does.
        /// </summary>
        static Button Choice(string text, bool selected, Action chosen)
        {
            var button = new Button(chosen) { text = text, name = "choice-" + text };
            button.AddToClassList("type-button");
            MenuPart.Select(button, selected);
            return button;
        }

        /// <summary>
        /// Like Choice but with no selected state and an extra style class.
        /// </summary>
        static Button Tool(string text, Action chosen)
        {
            var button = new Button(chosen) { text = text, name = "tool-" + text };
            button.AddToClassList("type-button");
            button.AddToClassList("outfit-tool");
            return button;
        }

        /// <summary>
        /// A null array gives an empty grid; null swatches, invalid colours and swatches whose
        /// Display does not parse are skipped.
        /// </summary>
        static VisualElement Swatches(GolferWardrobe.Swatch[] swatches, string colour, Action<string> picked)
        {
            var grid = new VisualElement();
            grid.AddToClassList("outfit-swatches");
            if (swatches == null) return grid;
            foreach (var swatch in swatches)
            {
                if (swatch == null || !GolferOutfit.IsColour(swatch.colour) || !UmaBody.TryParse(swatch.Display, out Color parsed))
                    continue;
                // The value handed to picked is trimmed and upper-cased, and the selected check
                // ignores case, so a stored lower-case colour still highlights its swatch.
                string hex = swatch.colour.Trim().ToUpperInvariant();
                bool selected = string.Equals(hex, colour, StringComparison.OrdinalIgnoreCase);
                var button = new Button(() => picked(hex))
                {
                    text = string.Empty,
                    tooltip = swatch.name,
                    name = "swatch-" + hex
                };
                button.AddToClassList(SwatchClass);
                button.EnableInClassList("outfit-swatch--selected", selected);
                button.style.backgroundColor = parsed;
                grid.Add(button);
            }
            return grid;
        }

        /// <summary>
        /// Returns null when no swatch is found, which makes Row show the label without a colour
        /// name.
        /// </summary>
        static string ColourName(GolferWardrobe.Swatch[] swatches, string colour)
        {
            var selected = GolferWardrobe.Named(swatches, colour);
            return selected == null ? null : selected.name;
        }
    }
}
