// The console host: it does the engine's part for the game's scripts and no more. It builds the two
// scenes from the real components, wired as the engine's scene files would wire them, runs the
// frame loop, turns typed commands into taps and drags, and prints the screen as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Host
{
    const string Usage = "Commands: click NAME, drag ROW COL up|down|left|right, wait SECONDS, quit\n";
    /// <summary>
    /// Set by Start and read by Quit, so the prefs are saved to the same file they were loaded
    /// from.
    /// </summary>
    static string prefsPath;

    /// <summary>
    /// Unit steps that Drag scales by the cell size; a word not in this table makes the lookup in
    /// Run throw KeyNotFoundException, which Run turns into the usage text.
    /// </summary>
    static readonly Dictionary<string, Vector2> directions = new Dictionary<string, Vector2>
    {
        { "up", new Vector2(0, 1) }, { "down", new Vector2(0, -1) }, { "left", new Vector2(-1, 0) }, { "right", new Vector2(1, 0) }
    };

    /// <summary>
    /// Loads the prefs from the file and opens scene 0.
    /// </summary>
    public static void Start(string path)
    {
        prefsPath = path;
        PlayerPrefs.Load(path);
        // RunFrame calls this loader whenever a scene is due, so it has to be in place before the
        // first LoadScene.
        SceneManager.loader = Build;
        SceneManager.LoadScene(0);
        // With no frame rate set, each frame is 1/60 s, so this is about 180 frames: enough for
        // scene 0 to be built and its Start methods to run before Main prints the first screen.
        Wait(3);
    }

    /// <summary>
    /// Saves the prefs to the file and ends the engine's run.
    /// </summary>
    public static void Quit()
    {
        PlayerPrefs.Save(prefsPath);
        // This destroys every object, kept singletons included, and resets time, input and the
        // frame rate, so a later Start begins from nothing.
        PlayerLoop.Quit();
    }

    /// <summary>
    /// Runs one command, then 3 seconds of frames (but for wait), and returns what it said and the
    /// screen.
    /// </summary>
    public static string Run(string command)
    {
        // Empty entries are dropped, so extra spaces do not matter; a blank line gives no words,
        // FirstOrDefault returns null, and the default case prints the usage.
        var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string said = string.Empty;
        try
        {
            switch (words.FirstOrDefault())
            {
                case "click":
                    // Object names can contain spaces ("Best score", "No ads"), so every word
                    // after click is joined back into one name.
                    said = Click(string.Join(" ", words.Skip(1)));
                    break;
                case "drag":
                    // A missing word throws IndexOutOfRangeException, a non-number throws
                    // FormatException and an unknown direction throws KeyNotFoundException; the
                    // filter below catches all three. For example, drag 0 3 up presses the fourth
                    // cell of the bottom row and moves half a cell upward.
                    said = Drag(int.Parse(words[1]), int.Parse(words[2]), directions[words[3]]);
                    break;
                case "wait":
                    // The invariant culture makes "0.5" parse the same in any locale; wait returns
                    // straight after its own frames, without the extra 3 seconds the other
                    // commands get.
                    Wait(float.Parse(words[1], CultureInfo.InvariantCulture));
                    return Screen();
                default:
                    return Usage;
            }
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException)
        {
            return Usage;
        }
        // The 3 seconds of frames let falls, erasures and delayed calls play out, so the printed
        // screen shows the result of the command; a failure message from the command comes before
        // the screen.
        Wait(3);
        return said + Screen();
    }

    public static void Wait(float seconds)
    {
        // end is fixed once, and each RunFrame adds deltaTime to Time.time, so wait 1 at 60 frames
        // a second runs about 60 frames; zero or a negative number runs none.
        for (float end = Time.time + seconds; Time.time < end;)
            PlayerLoop.RunFrame();
    }

    /// <summary>
    /// Taps the active, interactable Button or Toggle of that name.
    /// </summary>
    static string Click(string name)
    {
        // Objects are tried in creation order, and the first active one with an interactable
        // Toggle or Button wins. On a single object a Toggle is tried before a Button, and an
        // object with neither is skipped.
        foreach (var obj in PlayerLoop.Objects.Where(o => o.name == name && o.activeInHierarchy))
        {
            var toggle = obj.GetComponent<Toggle>();
            if (toggle != null && toggle.interactable)
            {
                // A tap flips the toggle's current state rather than always turning it on.
                toggle.isOn = !toggle.isOn;
                return string.Empty;
            }
            var button = obj.GetComponent<Button>();
            if (button != null && button.interactable)
            {
                // The listeners run at once, inside this call; anything they start that needs
                // frames shows up after the 3-second wait in Run.
                button.onClick.Invoke();
                return string.Empty;
            }
        }
        return "There is no " + name + " to click.\n";
    }

    /// <summary>
    /// Presses on the cell (row 0 is the bottom), moves the given part of a cell in the direction
    /// over a few frames, and releases.
    /// </summary>
    public static string Drag(int row, int col, Vector2 direction, float cells = 0.5f)
    {
        // This is the first active FieldUI in creation order; the menu scene has none, so a drag
        // there only returns this message.
        var fieldUI = Active<FieldUI>();
        if (fieldUI == null)
            return "There is no field to drag on.\n";
        float size = fieldUI.GetSize();
        // Field position, plus the cell's offset from GetPos, plus half a cell on each axis. With
        // size 100 and both offsets zero, the press lands at (50, 50).
        Vector2 start = (Vector2)fieldUI.transform.position + fieldUI.GetPos(row, col) + Vector2.one * (size / 2);
        // The button is set down before the first frame while heldLastFrame is still false, so
        // that frame reads GetMouseButtonDown as true.
        Input.mouseHeld = true;
        // Six frames from step 0 to step 5; with size 100 and cells 0.5 the pointer moves 10 units
        // a frame and ends 50 units, half a cell, from the start.
        for (int step = 0; step <= 5; step++)
        {
            Input.mousePosition = start + direction * (size * cells * step / 5);
            PlayerLoop.RunFrame();
        }
        // One frame with the button up lets the scripts see the release, and it also sets
        // heldLastFrame back to false for the next press.
        Input.mouseHeld = false;
        PlayerLoop.RunFrame();
        return string.Empty;
    }

    /// <summary>
    /// This looks at active objects in creation order and returns the first component of type T
    /// found, or null when there is none.
    /// </summary>
    public static T Active<T>() where T : Component => PlayerLoop.Objects.Where(o => o.activeInHierarchy).Select(o => o.GetComponent<T>()).FirstOrDefault(c => c != null);

    /// <summary>
    /// A line for each active object that shows a Text, Button, Toggle or Image, then the
    /// prediction row and the field, top row first: '.' for an empty cell, else the box's type.
    /// </summary>
    public static string Screen()
    {
        var screen = new StringBuilder();
        // The walk starts only from root objects; Describe goes down into the children itself.
        foreach (var root in PlayerLoop.Objects.Where(o => o.transform.parent == null).ToList())
            Describe(root.transform, 0, screen);
        var fieldUI = Active<FieldUI>();
        var predictions = Active<PredictionUI>();
        // The grid is printed only when both a field and a prediction row are active, which means
        // the game scene.
        if (fieldUI == null || predictions == null)
            return screen.ToString();

        // left is the x of column 0; it turns a prediction box's x back into a column number.
        float size = fieldUI.GetSize(), left = fieldUI.GetPos(0, 0).x;
        // Every column starts as '.' and keeps it unless a box that has settled is found over it.
        var top = new string('.', Field.N_COLS).ToCharArray();
        for (int i = 0; i < predictions.transform.childCount; i++)
        {
            var box = predictions.transform.GetChild(i).GetComponent<BoxUI>();
            // Column as a fraction. With left 0 and size 100, x 300 gives 3.0 and prints in column
            // 3, while x 250 gives 2.5, is more than 0.01 from any column, and is skipped. A child
            // with no BoxUI gets -1, which fails the bounds check.
            float x = box == null ? -1 : (box.GetComponent<RectTransform>().anchoredPosition.x - left) / size;
            int col = Mathf.RoundToInt(x);
            // A box still sliding in is not over a column yet.
            if (Mathf.Abs(x - col) < 0.01f && col >= 0 && col < Field.N_COLS)
                top[col] = TypeOf(box);
        }
        screen.Append("next  ").Append(top).AppendLine();
        // The top row, N_ROWS - 1, is printed first so the text reads the same way as the screen.
        for (int row = Field.N_ROWS - 1; row >= 0; row--)
        {
            screen.Append("row ").Append(row).Append(' ');
            for (int col = 0; col < Field.N_COLS; col++)
                screen.Append(fieldUI[row, col] == null ? '.' : TypeOf(fieldUI[row, col]));
            screen.AppendLine();
        }
        return screen.ToString();
    }

    /// <summary>
    /// The first character of the sprite's name; BuildGame names the box sprites "0" to "5", so
    /// this prints the box's type as a digit.
    /// </summary>
    static char TypeOf(BoxUI box) => box.GetComponent<Image>().sprite.name[0];

    static void Describe(Transform transform, int depth, StringBuilder screen)
    {
        var obj = transform.gameObject;
        // Boxes are drawn in the grid.
        if (!obj.activeSelf || obj.GetComponent<BoxUI>() != null)
            return;
        var text = obj.GetComponent<Text>();
        var image = obj.GetComponent<Image>();
        var toggle = obj.GetComponent<Toggle>();
        var button = obj.GetComponent<Button>();
        // An object with none of these four components prints no line, but its children are still
        // printed one level deeper.
        if (text != null || image != null || toggle != null || button != null)
        {
            screen.Append(' ', depth * 2).Append(obj.name);
            if (text != null)
                screen.Append(": \"").Append(text.text).Append('"');
            if (image != null && image.overrideSprite != null)
                screen.Append(": ").Append(image.overrideSprite.name);
            if (toggle != null)
                screen.Append(toggle.isOn ? ": on" : ": off");
            if (button != null)
                screen.Append(button.interactable ? " [button]" : " [button, can't be pressed]");
            screen.AppendLine();
        }
        for (int i = 0; i < transform.childCount; i++)
            Describe(transform.GetChild(i), depth + 1, screen);
    }

    /// <summary>
    /// Builds scene 0 (the menu) or scene 1 (the game). Both start with the settings, purchases
    /// and audio objects; the singletons destroy their duplicates.
    /// </summary>
    static void Build(int scene)
    {
        Make<GlobalSettings>("Settings");
        Make<PurchaseController>("Purchases");
        var audio = Make("Audio");
        // The first AudioSource carries the music clip; the second has no clip and plays the
        // one-shot effects.
        var music = audio.AddComponent<AudioSource>();
        music.clip = new AudioClip("music");
        var effects = audio.AddComponent<AudioSource>();
        var audioManager = audio.AddComponent<AudioManager>();
        // AddComponent has already run AudioManager's Awake by this point; music is first used in
        // Start, which runs in a later frame once these fields are set.
        audioManager.music = music;
        audioManager.effects = effects;
        audioManager.moveClip = new AudioClip("move");
        audioManager.explosionClip = new AudioClip("explosion");
        // Any scene number other than 0 builds the game.
        if (scene == 0)
            BuildMenu();
        else
            BuildGame();
    }

    static void BuildMenu()
    {
        var menu = Make<MainMenuController>("Menu");
        menu.highScoreText = Make<Text>("Best score");
        var play = MakeButton("Play", null, menu.startGame);
        // The label is a child of Play, so Screen prints it indented under the button.
        Make<Text>("Play text", play.transform).gameObject.AddComponent<PlayContinueText>();
        MakeButton("Rate", null, menu.rateGame);
        MakeButton("Reset", null, menu.resetHighScore);
        menu.tutorialToggle = Make<Toggle>("Tutorial");
        menu.tutorialToggle.onValueChanged.AddListener(menu.toggleTutorial);

        var sound = Make<Button>("Sound");
        // The Image is added before SoundButton, so it is already on the object when that
        // component's Awake runs inside AddComponent.
        sound.gameObject.AddComponent<Image>();
        var soundButton = sound.gameObject.AddComponent<SoundButton>();
        soundButton.soundOn = new Sprite("sound on");
        soundButton.soundOff = new Sprite("sound off");
        sound.onClick.AddListener(soundButton.Toggle);

        var noAds = Make<Button>("No ads").gameObject;
        var store = noAds.AddComponent<IAPButton>();
        store.productId = "com.jalleno.mtbarcade.iap.noads";
        var noAdsButton = noAds.AddComponent<NoAdsButton>();
        store.onPurchaseComplete.AddListener(noAdsButton.Fullfill);
        store.onPurchaseFailed.AddListener(noAdsButton.OnPurchaseFailed);
        noAdsButton.thxImage = Make<Image>("Thanks").gameObject;
        menu.restorePurchasesButton = Make<Button>("Restore").gameObject;
    }

    static void BuildGame()
    {
        // The prefabs, under an inactive object as the engine keeps them out of the scene.
        var prefabs = Make("Prefabs");
        // The object is made inactive before anything is added under it, so Awaken skips the
        // prefab components; their Awake runs only on clones, which Clone wakes.
        prefabs.SetActive(false);
        var box = Make<Image>("Box", prefabs.transform);
        var boxUI = box.gameObject.AddComponent<BoxUI>();
        // Six sprites named "0" to "5", one per box type, so setType(t) shows sprite t and Screen
        // prints t.
        boxUI.sprites = Enumerable.Range(0, 6).Select(type => new Sprite(type.ToString())).ToArray();
        boxUI.bonus = Make<Image>("Bonus", box.transform).gameObject;
        boxUI.bonus.SetActive(false);
        var finger = Make<Image>("Finger", prefabs.transform);
        finger.sprite = new Sprite("finger");
        Make<Animator>("Hand", finger.transform);
        var endMark = Make<Image>("End mark", prefabs.transform);
        endMark.sprite = new Sprite("end");
        var finalMark = Make<Image>("Final end mark", prefabs.transform);
        finalMark.sprite = new Sprite("final end");

        var fieldUI = Make<FieldUI>("Field");
        // 700 / 7 columns and 900 / 9 rows both come to 100, so the two axes give the same cell
        // size.
        fieldUI.GetComponent<RectTransform>().sizeDelta = new Vector2(700, 900);
        fieldUI.boxPrefab = box.gameObject;
        fieldUI.eraseParticles = Make("Erase particles", prefabs.transform);
        fieldUI.groupBonusPrefab = Make<Text>("Bonus text", prefabs.transform).gameObject;
        fieldUI.CONST_BONUS_REMOVE_DELAY = 1;
        fieldUI.hintObject = Make<Image>("Hint image", fieldUI.transform).gameObject;
        fieldUI.hintObject.GetComponent<RectTransform>().sizeDelta = Vector2.one;
        fieldUI.hintObject.SetActive(false);
        fieldUI.fingerPrefab = finger.gameObject;
        fieldUI.gameEndPrefabContinue = endMark.gameObject;
        fieldUI.gameEndPrefabFinal = finalMark.gameObject;

        var predictions = Make<PredictionUI>("Predictions");
        // Set at y 900, the field's height, which puts the row just above the field's top.
        predictions.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 900);
        predictions.boxPrefab = box.gameObject;
        predictions.trajectory = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1));
        predictions.bottomBelt = Belt("Bottom belt", predictions.transform);
        predictions.topBelt = Belt("Top belt", predictions.transform);
        var gear = Make("Gear", predictions.transform);
        gear.GetComponent<RectTransform>().sizeDelta = new Vector2(50, 50);
        predictions.rotationObjects = new[] { gear };

        // Added after FieldUI, so its Start runs later.
        var game = Make<GameController>("Game");
        game.fieldUI = fieldUI;
        game.predictionsUI = predictions;
        game.scoreCurrent = Make<Text>("Score");
        game.scoreBest = Make<Text>("Best");
        game.scoreFlash = Make<Text>("Flash");
        game.scoreFlash.gameObject.SetActive(false);
        // Long enough to be on the screen that the host prints 3 seconds after a move.
        game.flashDelay = 4;
        game.hintText = Make<Text>("Hint");
        game.scoreBestDecorations = new[] { Make<Image>("Best mark").gameObject };
        game.gameEndWaitBeforePanel = 1;

        // The pause panel's buttons are its children, so they are printed and can be clicked only
        // while the panel is active.
        var pausePanel = Make<Image>("Pause panel").gameObject;
        var pause = MakeButton("Pause", null, () => pausePanel.SetActive(true));
        MakeButton("Resume", pausePanel.transform, () => pausePanel.SetActive(false));
        // The end panel also has a button named Menu; Click takes the one under whichever panel is
        // active, or the earlier-made one if both are shown.
        MakeButton("Menu", pausePanel.transform, game.buttonMainMenu);
        pausePanel.SetActive(false);
        game.panelPauseGame = pausePanel;
        game.objectsHideEndGame = new[] { pause.gameObject };

        var endPanel = Make<Image>("End panel").gameObject;
        var root = Make("root", endPanel.transform).transform;
        // Score is made twice, once under Continue Playing and once under Final_score, so each can
        // be found by its parent and name.
        var continuePlaying = Label("Continue Playing", root, "Continue playing?").transform;
        Make<Text>("Score", continuePlaying);
        var continueButton = MakeButton("BTTN_Main", continuePlaying, game.buttonContinue).transform;
        Make("loading", continueButton);
        Label("to Continue", continueButton, "Continue");
        var tv = Make("TV", continuePlaying).transform;
        Make<Image>("TV", tv).sprite = new Sprite("video ad");
        Make<Image>("TV_GOLD", tv).sprite = new Sprite("no ad");
        var finalScore = Label("Final_score", root, "Final score").transform;
        Make<Text>("Score", finalScore);
        Make<Text>("Bx_SCORE", root);
        Make<Text>("Bn_SCORE", root);
        Make<Text>("Best 0000", root);
        MakeButton("Restart", root, game.buttonRestart);
        MakeButton("Menu", root, game.buttonMainMenu);
        Make("Hi_Score_particle", endPanel.transform);
        endPanel.SetActive(false);
        game.panelEndGame = endPanel;
    }

    static GameObject Make(string name, Transform parent = null)
    {
        var obj = new GameObject(name);
        // A null parent leaves the object at the root, where Screen's walk starts.
        obj.transform.SetParent(parent, false);
        return obj;
    }

    static T Make<T>(string name, Transform parent = null) where T : Component, new() => Make(name, parent).AddComponent<T>();

    static Text Label(string name, Transform parent, string text)
    {
        var label = Make<Text>(name, parent);
        label.text = text;
        return label;
    }

    static Button MakeButton(string name, Transform parent, Action onClick)
    {
        var button = Make<Button>(name, parent);
        button.onClick.AddListener(onClick);
        return button;
    }

    // Two tiles of a belt under the prediction row.
    static GameObject[] Belt(string name, Transform parent)
    {
        var tiles = new GameObject[2];
        for (int i = 0; i < tiles.Length; i++)
        {
            tiles[i] = Make(name, parent);
            var rect = tiles[i].GetComponent<RectTransform>();
            rect.anchoredPosition = new Vector2(i * 350, 0);
            rect.sizeDelta = new Vector2(350, 10);
        }
        return tiles;
    }
}
