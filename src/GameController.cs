/*
 * Runs a falling-box match puzzle as a per-frame state machine in which Update switches on
 * gameState and each case either acts once or polls an animation before moving on through
 * switchState. A turn drops the pending top-row boxes held in currentTop onto the board, then
 * alternates gravity and group erasure until nothing is erased, saves the board to PlayerPrefs,
 * generates and animates new pending boxes, and waits for a swipe whose own fall-and-erase chain
 * ends the turn. Field holds the logical grid and FieldUI mirrors it with BoxUI objects, so each
 * change is applied to both. Start can rebuild a saved game from the PlayerPrefs strings written
 * at each turn end. A game over shows an end panel that offers one continue per round, earned by a
 * rewarded ad or granted directly when AdsOff is true, and a scripted tutorial limits the first
 * rounds to fixed drops and swipes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Advertisements;
using UnityEngine.Analytics;
using DG.Tweening;

public class GameController : MonoBehaviour {
    /// <summary>
    /// The Predictions* states mirror the move states, but a chain that starts from dropped boxes
    /// ends in NewPredictions instead of TurnEnd; the shared case labels in Update pick the next
    /// state by testing which of the pair gameState is.
    /// </summary>
    public enum State {
        StartRound,
        StartTurn,
        DropPredictions,
        PredictionsTryFalling,
        PredictionsFalling,
        PredictionsTryErasure,
        PredictionsErasure,
        PredictionsTurnEnd,
        NewPredictions,
        CheckForSkipping,
        WaitingForInput,
        Dragging,
        TryFalling,
        Falling,
        TryErasure,
        Erasure,
        TurnEnd,
        GameEndPrepare,
        GameEndStart,
        GameEnd,
        StartAnimatePredictions,
        AnimatePredictions,
        WaitingForAd
    }
    /// <summary>
    /// A value of 1 marks a saved game in progress, which Start restores; it is cleared on game
    /// over and on restart.
    /// </summary>
    public static string PLAYING_KEY = "playOn";
    static private string GAME_STATE_KEY = "gameState";
    static private string GAME_SCORE_KEY = "gameScore";
    static private string GAME_BOX_COUNT_KEY = "gameBoxes";
    static private string PREDICTIONS_KEY = "predictionsLine";
    /// <summary>
    /// Used as a prefix: the row index is appended, giving one saved string per board row.
    /// </summary>
    static private string GAME_FIELD_KEY = "gameFieldLine";
    static private string CONTINUE_KEY = "gameContinue";
    static private string GAME_COUNT_KEY = "gameCount";
    static public string TUTORIAL_KEY = "gameTutorial";
    static private string TUTORIAL_MODE_KEY = "gameTutorialRunning";
    static private string TURN_COUNT_KEY = "gameTurnCount";
    /// <summary>
    /// An interstitial ad is tried once the stored round counter reaches this value.
    /// </summary>
    static int AD_EVERY_N_GAMES = 12;

    State gameState;
    /// <summary>
    /// Time.time when the current state was entered; AnimatePredictions and GameEndPrepare measure
    /// elapsed time from it.
    /// </summary>
    float stateStart = 0.0f;

    public FieldUI fieldUI;
    public PredictionUI predictionsUI;
    public Text scoreBest;
    public Text scoreCurrent;
    /// <summary>
    /// Boxes erased so far in the current fall-and-erase chain; getScore is applied to this running
    /// total, so later groups in a chain are worth more.
    /// </summary>
    int scoreCycle = 0;
    /// <summary>
    /// Total boxes erased this round, shown as the box score; the current score minus this is shown
    /// as the bonus score.
    /// </summary>
    int gameBoxCount = 0;
    public Text scoreFlash;
    public float flashDelay;
    /// <summary>
    /// Seconds left before Update hides the flash text; only a positive value counts down.
    /// </summary>
    float flashRemain;
    public GameObject[] scoreBestDecorations;
    public GameObject panelEndGame;
    /// <summary>
    /// Allows a single continue per round; reset in StartRound and saved at each turn end.
    /// </summary>
    bool continueUsed = false;
    public GameObject panelPauseGame;
    public GameObject[] objectsHideEndGame;
    /// <summary>
    /// Swipe state: target is the box pressed, opposite is its neighbour in the drag direction, and
    /// each _start is an anchored position captured when the box was picked, so both can be offset
    /// by the drag delta.
    /// </summary>
    public struct Drag {
        public BoxUI target;
        public Vector2 target_start;
        public int target_col, target_row;

        public BoxUI opposite;
        public Vector2 opposite_start;
        public int opposite_col, opposite_row;

        public Vector2 click;
    }
    Drag dragState;
    Field field = new Field();
    /// <summary>
    /// Box type waiting to enter the top row of each column at the next drop, or -1 when that
    /// column gets nothing.
    /// </summary>
    private int[] currentTop = new int[Field.N_COLS];
    ScoreManager scoreManager = new ScoreManager();

    // for tutorial
    bool tutorialActive = false;
    public Text hintText;
    /// <summary>
    /// Indexed by turnNumber - 1, the same index as hintTurns.
    /// </summary>
    string[] hintMessages = {
        "Move boxes",
        "Drop boxes",
        "Clear lines of 3 or more",
        "Get the best score!"
    };
    /// <summary>
    /// One entry per tutorial turn: row, column and direction of the only swap allowed on that
    /// turn; NewPredictions shows it and Dragging enforces it.
    /// </summary>
    int[][] hintTurns = {
        new int[]{0,1,1},
        new int[]{1,2,1},
        new int[]{0,5, (int)FieldUI.Direction.UP},
        new int[]{2,1, (int)FieldUI.Direction.DOWN}
    };
    /// <summary>
    /// Scripted pending boxes, indexed by turnNumber: each pair maps a column to a box type written
    /// into currentTop. Its five entries cover turns 0 to 4, one more than hintTurns, because turn
    /// 0 has drops but no swipe.
    /// </summary>
    KeyValuePair<int, int>[][] hintDrops = {
        new KeyValuePair<int,int>[] { new KeyValuePair<int,int>(1, 0), new KeyValuePair<int,int>(2, 1), new KeyValuePair<int,int>(5, 0) },
        new KeyValuePair<int,int>[] { new KeyValuePair<int,int>(1, 1), new KeyValuePair<int,int>(2, 0), new KeyValuePair<int,int>(6, 2) },
        new KeyValuePair<int,int>[] { new KeyValuePair<int,int>(1, 0), new KeyValuePair<int,int>(5, 2), new KeyValuePair<int,int>(6, 2) },
        new KeyValuePair<int,int>[] { new KeyValuePair<int,int>(1, 1), new KeyValuePair<int,int>(3, 0), new KeyValuePair<int,int>(4, 2), new KeyValuePair<int,int>(5, 2) },
        new KeyValuePair<int,int>[] { new KeyValuePair<int,int>(3, 1), new KeyValuePair<int,int>(4, 0), new KeyValuePair<int,int>(5, 2) }
    };
    /// <summary>
    /// 0 while the opening pending boxes of a round are generated; StartTurn increments it before
    /// each drop.
    /// </summary>
    int turnNumber = 0;

    /// <summary>
    /// Seconds between detecting game over and showing the end panel.
    /// </summary>
    public float gameEndWaitBeforePanel;

    /// <summary>
    /// Every transition goes through here so stateStart stays in step with gameState.
    /// </summary>
    void switchState(State newState) {
        gameState = newState;
        stateStart = Time.time;
    }

    /// <summary>
    /// Fisher-Yates shuffle: the integer Random.Range excludes its maximum, so k lies in 0..n and
    /// each remaining slot can be chosen. A 7-element array gets 6 swaps, for n = 6 down to 1.
    /// </summary>
    static public void Shuffle(int[] list) {
        int n = list.Length;
        while (n > 1) {
            n--;
            int k = Random.Range(0, n + 1);
            int v = list[k];
            list[k] = list[n];
            list[n] = v;
        }
    }

    /// <summary>
    /// Builds a fresh board, then either decodes a saved game or starts a new round; the saved data
    /// is read only while PLAYING_KEY is 1.
    /// </summary>
    void Start() {
        DOTween.Init();

        scoreManager.resetScore();
        fieldUI.SetupPredictions(predictionsUI);
        fieldUI.Clear();
        field.Init();
        turnNumber = 0;

        if (PlayerPrefs.GetInt(PLAYING_KEY, 0) == 1) {
            int score = PlayerPrefs.GetInt(GAME_SCORE_KEY, 0);
            gameBoxCount = PlayerPrefs.GetInt(GAME_BOX_COUNT_KEY, 0);
            State savedState = (State)PlayerPrefs.GetInt(GAME_STATE_KEY, 0);
            // Each saved row stores one character per column holding type + 1, so '0' decodes to
            // -1 (empty) and '3' to type 2.
            string defaultLine = new string('0', Field.N_COLS); // 0 means empty
            string predictionLine = PlayerPrefs.GetString(PREDICTIONS_KEY, defaultLine);
            for (int i = 0; i < Field.N_COLS; i++) {
                currentTop[i] = predictionLine[i] - '0' - 1;
            }
            for (int line = 0; line < Field.N_ROWS; line++) {
                string str = PlayerPrefs.GetString(GAME_FIELD_KEY + line, defaultLine);
                for (int col = 0; col < Field.N_COLS; col++) {
                    int type = str[col] - '0' - 1; // 0 means empty
                    if (type != -1) {
                        field[line, col] = type;
                        fieldUI.Add(line, col, type);
                    }
                }
            }
            continueUsed = PlayerPrefs.GetInt(CONTINUE_KEY, 0) == 1;
            tutorialActive = PlayerPrefs.GetInt(TUTORIAL_MODE_KEY, 0) == 1;
            turnNumber = PlayerPrefs.GetInt(TURN_COUNT_KEY, 0);
            // Restores the score together with the current box count, then reloads the score
            // manager's stored hash.
            scoreManager.setCurrentScore(score, field.NumBoxes());
            scoreManager.LoadGameHash();
            updateScore();

            // A tutorial round re-enters NewPredictions so that turn's scripted drops are
            // rewritten; otherwise it resumes in the saved state, which TurnEnd and
            // PredictionsTurnEnd record as themselves, so the resumed game saves again and
            // continues from there.
            if (tutorialActive && turnNumber < hintDrops.Length) {
                switchState(State.NewPredictions);
            } else {
                switchState(savedState);
            }
        } else {
            // cleanup in case scene was reloaded in the middle of an animation
            for (int line = 0; line < Field.N_ROWS; line++) {
                for (int col = 0; col < Field.N_COLS; col++) {
                    int type = field[line, col];
                    if (type != -1) {
                        fieldUI.Add(line, col, type);
                    }
                }
            }

            switchState(State.StartRound);
        }

        // submit the best score after 10 seconds, just in case
        Invoke("ForcedSubmit", 10.0f);
    }

    /// <summary>
    /// Called by name through Invoke in Start.
    /// </summary>
    void ForcedSubmit() {
        ScoreManager.MaybeSubmitBest();
    }

    /// <summary>
    /// Chain score for a running count of erased boxes: one point per box up to 3, then an added
    /// triangular bonus. Worked: 3 gives 3, 4 gives 4 + 1*2/2 = 5, 5 gives 5 + 2*3/2 = 8, and 6
    /// gives 6 + 3*4/2 = 12.
    /// </summary>
    static public int getScore(int count) {
        if (count < 4)
            return count;
        return count + (count - 3) * (count - 2) / 2;
    }

    /// <summary>
    /// Counts down the flash-score timer, then runs one step of the state machine for the current
    /// state.
    /// </summary>
    void Update() {
        if (flashRemain > 0.0f) {
            flashRemain -= Time.deltaTime;
            if (flashRemain < 0.0f) {
                scoreFlash.gameObject.SetActive(false);
            }
        }
        switch (gameState) {
            case State.StartRound:
                // Rounds started since the last interstitial ad; a negative stored value is
                // clamped to 0.
                int count = PlayerPrefs.GetInt(GAME_COUNT_KEY, 0);
                if (count < 0)
                    count = 0;

                Analytics.CustomEvent("Start Round");
                count++;
                turnNumber = 0;

                // The counter is reset and the round waits for the ad; WaitingForAd returns to
                // StartRound, which then reads 0 and takes the normal branch. If no ad is ready,
                // the counter keeps growing past the limit, so the ad is tried again on the next
                // round.
                if (count >= AD_EVERY_N_GAMES && Advertisement.IsReady() && !AdsOff()) {
                    Advertisement.Show();
                    PlayerPrefs.SetInt(GAME_COUNT_KEY, 0); // reset back to zero since we have just shown an ad
                    // wait until the ad is done
                    switchState(State.WaitingForAd);
                } else {
                    PlayerPrefs.SetInt(GAME_COUNT_KEY, count);
                    panelEndGame.gameObject.SetActive(false);
                    foreach (var gm in objectsHideEndGame)
                        gm.gameObject.SetActive(true);

                    scoreManager.resetScore();
                    fieldUI.Clear();
                    // Rebuilds the box objects from whatever the logical field holds, so the view
                    // matches it before the round begins.
                    for (int line = 0; line < Field.N_ROWS; line++) {
                        for (int col = 0; col < Field.N_COLS; col++) {
                            int type = field[line, col];
                            if (type != -1) {
                                fieldUI.Add(line, col, type);
                            }
                        }
                    }
                    gameBoxCount = 0;

                    continueUsed = false;
                    tutorialActive = false;
                    updateScore();
                    // The next step runs on a later frame, so currentTop is cleared before
                    // NewPredictions fills it.
                    switchState(State.NewPredictions);
                    for (int i = 0; i < Field.N_COLS; i++) {
                        currentTop[i] = -1;
                    }
                }
                break;
            case State.WaitingForAd:
                if (!Advertisement.isShowing) {
                    switchState(State.StartRound);
                }
                break;
            case State.StartTurn:
                turnNumber++;
                switchState(State.DropPredictions);
                break;
            // Game over happens when any column with a pending box already has its top row filled;
            // the scan stops at the first such column.
            case State.DropPredictions:
                bool foundEnd = false;
                bool[] dismissPredictions = new bool[Field.N_COLS];
                for (int i = 0; i < Field.N_COLS; i++) {
                    if (currentTop[i] != -1 && field[Field.N_ROWS - 1, i] != -1) {
                        fieldUI.ShowGameEnd(Field.N_ROWS - 1, i, continueUsed);
                        foundEnd = true;
                        break;
                    }
                }
                if (foundEnd) {
                    fieldUI.HideAllBonuses();
                    switchState(State.GameEndPrepare);
                } else {
                    // Writes every pending box into the top row and clears it from currentTop,
                    // then lets gravity act.
                    for (int i = 0; i < Field.N_COLS; i++) {
                        if (currentTop[i] != -1) {
                            field[Field.N_ROWS - 1, i] = currentTop[i];
                            dismissPredictions[i] = true;
                            currentTop[i] = -1;
                        }
                    }
                    // Columns whose new box falls are animated by PredictionFall from the fall
                    // list, so they are unmarked here and not added again as static boxes below.
                    var falls = field.FallBoxes();
                    List<Box> starts = new List<Box>();
                    foreach (var e in falls) {
                        starts.Add(e.Value);
                        dismissPredictions[e.Value.Col] = false; // prevent prediction fade out for those that will fall
                    }
                    // Counts the falling boxes plus the boxes placed statically in the top row;
                    // the total is passed to deltaCount.
                    int droppedCount = starts.Count;
                    for (int i = 0; i < Field.N_COLS; i++) {
                        if (dismissPredictions[i]) {
                            fieldUI.Add(Field.N_ROWS - 1, i, field[Field.N_ROWS - 1, i]);
                            droppedCount++;
                        }
                    }
                    scoreManager.deltaCount(droppedCount, field.NumBoxes());
                    // A drop starts a new chain, so erasures caused by it are scored from zero.
                    scoreCycle = 0;
                    if (starts.Count == 0) {
                        switchState(State.PredictionsTryErasure);
                    } else {
                        fieldUI.PredictionFall(starts);
                        switchState(State.PredictionsFalling);
                    }
                    predictionsUI.ResetPredictions();
                }
                break;
            // An empty board leaves nothing to swipe, so the turn is skipped and the next turn
            // drops the pending boxes.
            case State.CheckForSkipping:
                bool empty = true;
                for (int line = 0; line < Field.N_ROWS; line++) {
                    for (int col = 0; col < Field.N_COLS; col++) {
                        if (field[line, col] != -1) {
                            empty = false;
                            break;
                        }
                    }
                }
                // The inner break leaves only the column loop; the outer loop keeps scanning,
                // which does not change the result.
                if (empty) { // skip turn, go directly to next turn
                    switchState(State.TurnEnd);
                } else {
                    // Marks top-row boxes with setBonus, true where a pending box sits above them
                    // and false elsewhere.
                    for (int i = 0; i < Field.N_COLS; ++i) {
                        if (field[Field.N_ROWS - 1, i] != -1) {
                            fieldUI[Field.N_ROWS - 1, i].setBonus(currentTop[i] != -1);
                        }
                    }
                    switchState(State.WaitingForInput);
                }
                break;
            case State.WaitingForInput:
                // A press is ignored while the pause panel is visible; the pointer is converted
                // from screen space into the field's local space to find the pressed cell.
                if (!panelPauseGame.gameObject.activeSelf && Input.GetMouseButtonDown(0)) { // process input start
                    Vector2 localPoint = fieldUI.GetComponent<RectTransform>().InverseTransformPoint(Camera.main.ScreenToWorldPoint(Input.mousePosition));
                    dragState.target_col = fieldUI.GetCol(localPoint);
                    dragState.target_row = fieldUI.GetRow(localPoint);

                    BoxUI clickBox = fieldUI[dragState.target_row, dragState.target_col];
                    // Pressing an empty cell leaves the state unchanged.
                    if (clickBox != null) {
                        dragState.target_start = clickBox.GetComponent<RectTransform>().anchoredPosition;
                        dragState.target = clickBox;
                        dragState.opposite = null;
                        dragState.click = localPoint;
                        switchState(State.Dragging);
                    }
                }
                break;
            case State.Dragging:
                // Only the dominant axis of the drag is kept, and dist is that axis measured in
                // cells. Worked: with a cell size of 100 and a delta of (45, 10), dcol is 1, drow
                // is 0 and dist is 0.45.
                if (Input.GetMouseButton(0)) { // while dragging
                    Vector2 localPoint = fieldUI.GetComponent<RectTransform>().InverseTransformPoint(Camera.main.ScreenToWorldPoint(Input.mousePosition));
                    Vector2 delta = localPoint - dragState.click;
                    int dcol = 0, drow = 0;
                    float dist = 0.0f;
                    if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) {
                        delta.y = 0.0f;
                        dcol = delta.x > 0.0f ? 1 : -1;
                        dist = Mathf.Abs(delta.x) / fieldUI.GetSize();
                    } else {
                        delta.x = 0.0f;
                        drow = delta.y > 0.0f ? 1 : -1;
                        dist = Mathf.Abs(delta.y) / fieldUI.GetSize();
                    }
                    dragState.target.GetComponent<RectTransform>().anchoredPosition = dragState.target_start + delta;

                    // When the neighbour in the drag direction changes, the previously shifted
                    // neighbour is snapped back to its cell before the new one is tracked.
                    BoxUI opp = fieldUI[dragState.target_row + drow, dragState.target_col + dcol];
                    if (opp != dragState.opposite) {
                        if (dragState.opposite != null) {
                            fieldUI.SetPos(dragState.opposite_row, dragState.opposite_col);
                        }
                        dragState.opposite = opp;
                        if (opp != null)
                            dragState.opposite_start = opp.GetComponent<RectTransform>().anchoredPosition;
                        dragState.opposite_row = dragState.target_row + drow;
                        dragState.opposite_col = dragState.target_col + dcol;
                    }

                    // The neighbour moves by the opposite delta, so the two boxes appear to trade
                    // places.
                    if (opp != null) {
                        opp.GetComponent<RectTransform>().anchoredPosition = dragState.opposite_start - delta;
                    }
                    // The swap commits or rolls back as soon as the drag passes 0.3 of a cell,
                    // without waiting for the button to be released.
                    if (dist > 0.3f) {
                        bool move_legal = true;
                        // During the tutorial, only the scripted pair can be swapped, dragged from
                        // either cell. UP increases the row index, matching drow = 1 for an upward
                        // drag, so {0,5,UP} allows only cells (0,5) and (1,5).
                        if (tutorialActive && turnNumber <= hintTurns.Length && turnNumber > 0) {
                            int i1 = hintTurns[turnNumber - 1][0], j1 = hintTurns[turnNumber - 1][1];
                            int i2 = i1, j2 = j1;
                            switch ((FieldUI.Direction)hintTurns[turnNumber - 1][2]) {
                                case FieldUI.Direction.UP:
                                    i2++;
                                    break;
                                case FieldUI.Direction.DOWN:
                                    i2--;
                                    break;
                                case FieldUI.Direction.LEFT:
                                    j2--;
                                    break;
                                case FieldUI.Direction.RIGHT:
                                    j2++;
                                    break;
                            }

                            move_legal = (dragState.target_row == i1 && dragState.target_col == j1 && dragState.target_row + drow == i2 && dragState.target_col + dcol == j2) ||
                                (dragState.target_row == i2 && dragState.target_col == j2 && dragState.target_row + drow == i1 && dragState.target_col + dcol == j1);
                        }

                        // The view is moved only when field.Move reports that the logical move
                        // happened; otherwise both boxes are snapped back and input is awaited
                        // again.
                        if (move_legal && field.Move(dragState.target_row, dragState.target_col, drow, dcol)) { // a move was done
                            fieldUI.HideHint();
                            fieldUI.HideFinger();
                            hintText.text = string.Empty;
                            fieldUI.Move(dragState.target_row, dragState.target_col, drow, dcol);
                            // A move starts a new chain, so its erasures are scored from zero.
                            scoreCycle = 0;

                            fieldUI.HideAllBonuses();
                            switchState(State.TryFalling);
                            AudioManager.instance.PlayMove();
                        } else { // swap rollback
                            fieldUI.SetPos(dragState.target_row, dragState.target_col);
                            fieldUI.SetPos(dragState.opposite_row, dragState.opposite_col);
                            switchState(State.WaitingForInput);
                        }
                    }
                } else { // swap rollback
                    fieldUI.SetPos(dragState.target_row, dragState.target_col);
                    if (dragState.opposite != null) {
                        fieldUI.SetPos(dragState.opposite_row, dragState.opposite_col);
                    }
                    switchState(State.WaitingForInput);
                }
                break;
            // Shared by both chain kinds: a fall with nothing to move goes straight to erasure,
            // and the Predictions variant is kept through the ternary.
            case State.PredictionsTryFalling:
            case State.TryFalling: {
                    var falls = field.FallBoxes();
                    if (falls.Count == 0) { // no fall, try to remove things
                        switchState(gameState == State.TryFalling ? State.TryErasure : State.PredictionsTryErasure);
                    } else {
                        fieldUI.Fall(falls);
                        switchState(gameState == State.TryFalling ? State.Falling : State.PredictionsFalling);
                    }
                }
                break;
            case State.PredictionsFalling:
            case State.Falling:
                // Polls the fall animation every frame; erasure is tried only after it has
                // finished.
                if (!fieldUI.StillFalling()) {
                    switchState(gameState == State.Falling ? State.TryErasure : State.PredictionsTryErasure);
                }
                break;
            case State.PredictionsTryErasure:
            case State.TryErasure: {
                    var erasures = field.EraseGroups();
                    if (erasures.Count == 0) { // no removals, the cycle is over
                        // scoreCycle is reset to zero when a move, drop or continue starts, so this
                        // removes from the count exactly the boxes erased during this cycle.
                        scoreManager.deltaCount(-scoreCycle, field.NumBoxes()); // remove all scoreCycle boxes
                        // gameBoxCount collects every box erased this round; a move chain ends the
                        // turn, while a drop chain goes on to create new pending boxes.
                        gameBoxCount += scoreCycle;
                        switchState(gameState == State.TryErasure ? State.TurnEnd : State.NewPredictions);
                    } else {
                        // Each step scores the growth of getScore over the running total. Worked:
                        // erasing 3 then 3 gives 3 - 0 = 3 and then 12 - 3 = 9.
                        int oldScore = getScore(scoreCycle);
                        int added = 0;
                        for (int i = 0; i < erasures.Count; i++) {
                            fieldUI.Erase(erasures[i]);
                            scoreCycle += erasures[i].Count;
                            added += erasures[i].Count;
                        }
                        int newScore = getScore(scoreCycle);
                        scoreManager.incCurrentScore(newScore - oldScore, field.NumBoxes());
                        // The flash shows only the points above one per box, so the second step in
                        // that example flashes +6 and the first shows nothing.
                        displayFlashScore(newScore - oldScore - added);
                        switchState(gameState == State.TryErasure ? State.Erasure : State.PredictionsErasure);
                        updateScore();
                        AudioManager.instance.PlayExplosion();
                    }
                }
                break;
            case State.PredictionsErasure:
            case State.Erasure:
                if (!fieldUI.StillErasing()) {
                    switchState(gameState == State.Erasure ? State.TryFalling : State.PredictionsTryFalling);
                }
                break;
            // Persists the whole round at each turn end so Start can resume it; gameState is saved
            // as it stands, either TurnEnd or PredictionsTurnEnd.
            case State.PredictionsTurnEnd:
            case State.TurnEnd:
                PlayerPrefs.SetInt(PLAYING_KEY, 1);
                PlayerPrefs.SetInt(GAME_STATE_KEY, (int)gameState);
                PlayerPrefs.SetInt(GAME_SCORE_KEY, scoreManager.getCurrentScore());
                PlayerPrefs.SetInt(GAME_BOX_COUNT_KEY, gameBoxCount);
                PlayerPrefs.SetInt(CONTINUE_KEY, continueUsed ? 1 : 0);
                PlayerPrefs.SetInt(TURN_COUNT_KEY, turnNumber);

                // Start decodes one character per column, so this depends on every value + 1 being
                // a single digit; random pending types are 0 to 5, and scripted ones 0 to 2.
                string predictionLine = string.Empty;
                for (int i = 0; i < currentTop.Length; i++) {
                    predictionLine += (currentTop[i] + 1).ToString();
                }
                PlayerPrefs.SetString(PREDICTIONS_KEY, predictionLine);

                for (int line = 0; line < Field.N_ROWS; line++) {
                    string str = string.Empty;
                    for (int col = 0; col < Field.N_COLS; col++) {
                        str += (field[line, col] + 1).ToString();
                    }
                    PlayerPrefs.SetString(GAME_FIELD_KEY + line, str);
                }
                // After a move chain the next turn starts; after a drop chain the new pending
                // boxes are animated in.
                switchState(gameState == State.TurnEnd ? State.StartTurn : State.StartAnimatePredictions);
                break;
            case State.NewPredictions:
                predictionsUI.ResetPredictions();

                // On the first round ever, while TUTORIAL_KEY is still 0, tutorial mode starts at
                // turn 0 and is stored, so a resumed game stays in it.
                if (turnNumber == 0 && PlayerPrefs.GetInt(TUTORIAL_KEY, 0) == 0) {
                    tutorialActive = true;
                    PlayerPrefs.SetInt(TUTORIAL_MODE_KEY, 1);
                }
                // Writes the scripted pending boxes for this turn; from turn 1 on, the hint text
                // and finger show the swap that Dragging will accept on this same turn.
                if (tutorialActive && turnNumber < hintDrops.Length) {
                    for (int i = 0; i < hintDrops[turnNumber].Length; ++i) {
                        KeyValuePair<int, int> pair = hintDrops[turnNumber][i];
                        currentTop[pair.Key] = pair.Value;
                    }
                    if (turnNumber > 0) {
                        int hintLine = turnNumber - 1;
                        hintText.text = hintMessages[hintLine];
                        fieldUI.ShowFinger(hintTurns[hintLine][0], hintTurns[hintLine][1], (FieldUI.Direction)hintTurns[hintLine][2]);
                    }
                    Analytics.CustomEvent("Tutorial Turn " + turnNumber);
                } else {
                    // After the last scripted turn, the tutorial is marked done once and normal
                    // random generation takes over.
                    if (turnNumber == hintDrops.Length && tutorialActive) {
                        // end of tutorial
                        PlayerPrefs.SetInt(TUTORIAL_KEY, 1);
                        tutorialActive = false;
                        PlayerPrefs.SetInt(TUTORIAL_MODE_KEY, 0);
                        Analytics.CustomEvent("Tutorial Turn " + turnNumber);
                    }
                    // The size given must match the 7 initializers, so the language makes
                    // Field.N_COLS 7 here. The first 3 shuffled columns, or 4 with 20% chance,
                    // each get a random type from 0 to 5.
                    int[] cols = new int[Field.N_COLS] { 0, 1, 2, 3, 4, 5, 6 };
                    Shuffle(cols);
                    int candidates = 3;
                    if (Random.value < 0.2) {
                        candidates++;
                    }
                    System.Array.Sort(cols, 0, candidates);
                    for (int i = candidates - 1; i >= 0; i--) {
                        int num = Random.Range(0, 6);
                        currentTop[cols[i]] = num;
                    }
                }
                switchState(State.PredictionsTurnEnd);
                break;

            // lowestFill is one past the rightmost column with a pending box, so that box gets -1
            // as its first AddAnim argument and each pending box to its left gets a smaller value;
            // pending boxes in columns 1 and 4 give 5, so -4 and -1.
            case State.StartAnimatePredictions:
                int lowestFill = 0;
                for (int i = 0; i < Field.N_COLS; ++i) {
                    if (currentTop[i] > -1) {
                        lowestFill = i + 1;
                    }
                }
                for (int i = 0; i < Field.N_COLS; ++i) {
                    if (currentTop[i] > -1) {
                        predictionsUI.AddAnim(i - lowestFill, i, currentTop[i]);
                    }
                }
                switchState(State.AnimatePredictions);
                break;

            // DoAnim is fed the seconds since this state began and returns false once the
            // animation is finished.
            case State.AnimatePredictions:
                float seconds = Time.time - stateStart;
                if (!predictionsUI.DoAnim(seconds)) {
                    switchState(State.CheckForSkipping);
                }
                break;

            // Leaves time to show where the game ended before the panel opens.
            case State.GameEndPrepare:
                if (Time.time - stateStart > gameEndWaitBeforePanel) {
                    switchState(State.GameEndStart);
                }
                break;

            case State.GameEndStart:
                // Cleared so that reloading the scene starts a new round instead of resuming the
                // lost game.
                PlayerPrefs.SetInt(PLAYING_KEY, 0);

                // The panel offers the continue while it is unused and otherwise shows the final
                // score; the high-score effect is shown only on that final view.
                GameObject continuePlayingObj = panelEndGame.transform.Find("root/Continue Playing").gameObject;
                continuePlayingObj.SetActive(!continueUsed);
                GameObject finalScoreObj = panelEndGame.transform.Find("root/Final_score").gameObject;
                finalScoreObj.SetActive(continueUsed);

                foreach (var gm in objectsHideEndGame)
                    gm.gameObject.SetActive(false);

                panelEndGame.transform.Find("Hi_Score_particle").gameObject.SetActive(continueUsed && scoreManager.getBestScore() <= scoreManager.getCurrentScore());
                panelEndGame.gameObject.SetActive(true);
                Text finalScore = panelEndGame.transform.Find("root/Continue Playing/Score").GetComponent<Text>();
                finalScore.text = scoreManager.getCurrentScore().ToString("0000");
                Text finalScore2 = panelEndGame.transform.Find("root/Final_score/Score").GetComponent<Text>();
                finalScore2.text = scoreManager.getCurrentScore().ToString("0000");
                Text boxScore = panelEndGame.transform.Find("root/Bx_SCORE").GetComponent<Text>();
                boxScore.text = gameBoxCount.ToString("0000");
                Text linkScore = panelEndGame.transform.Find("root/Bn_SCORE").GetComponent<Text>();
                // The bonus figure is the score earned beyond one point per erased box.
                linkScore.text = (scoreManager.getCurrentScore() - gameBoxCount).ToString("0000");
                Text bestScore = panelEndGame.transform.Find("root/Best 0000").GetComponent<Text>();
                bestScore.text = scoreManager.getBestScore().ToString("0000");

                // turn back on the button after the previous time
                Button continueButton = panelEndGame.transform.Find("root/Continue Playing/BTTN_Main").GetComponent<Button>();
                continueButton.interactable = true;
                GameObject btnLoading = panelEndGame.transform.Find("root/Continue Playing/BTTN_Main/loading").gameObject;
                btnLoading.SetActive(false);
                Text btnText = panelEndGame.transform.Find("root/Continue Playing/BTTN_Main/to Continue").GetComponent<Text>();
                btnText.gameObject.SetActive(true);
                GameObject iconTV = panelEndGame.transform.Find("root/Continue Playing/TV").gameObject;
                iconTV.SetActive(true);
                // The gold TV icon is shown when AdsOff is true, the plain one otherwise.
                if (AdsOff()) {
                    GameObject iconTVno = panelEndGame.transform.Find("root/Continue Playing/TV/TV").gameObject;
                    iconTVno.SetActive(false);
                    GameObject iconTVyes = panelEndGame.transform.Find("root/Continue Playing/TV/TV_GOLD").gameObject;
                    iconTVyes.SetActive(true);
                } else {
                    GameObject iconTVno = panelEndGame.transform.Find("root/Continue Playing/TV/TV").gameObject;
                    iconTVno.SetActive(true);
                    GameObject iconTVyes = panelEndGame.transform.Find("root/Continue Playing/TV/TV_GOLD").gameObject;
                    iconTVyes.SetActive(false);
                }

                // "Game Over" is logged when no continue remains and "Game Over Continue" when one
                // is still offered.
                if (continueUsed) {
                    Analytics.CustomEvent("Game Over", new Dictionary<string, object>
                    {
                        { "score", scoreManager.getCurrentScore() }
                    });
                } else {
                    Analytics.CustomEvent("Game Over Continue", new Dictionary<string, object>
                    {
                        { "score", scoreManager.getCurrentScore() }
                    });
                }
                switchState(State.GameEnd);
                break;
            // Idle; the round leaves this state only through the panel buttons or
            // ContinueFulfilled.
            case State.GameEnd:
                break;
        }
    }

    public void buttonMainMenu() {
        SceneManager.LoadScene(0);
    }
    /// <summary>
    /// Clears both board copies and the saved-game flag; StartRound then rebuilds the empty round.
    /// </summary>
    public void buttonRestart() {
        fieldUI.Clear();
        field.Clear();
        PlayerPrefs.SetInt(PLAYING_KEY, 0);
        switchState(State.StartRound);
    }

    /// <summary>
    /// A continue is granted at once when AdsOff is true; otherwise a rewarded video is shown and
    /// its callback decides.
    /// </summary>
    public void buttonContinue() {
        bool ads_off = AdsOff();
        if (!continueUsed && (ads_off || Advertisement.IsReady("rewardedVideo"))) {
            if (ads_off) {
                Analytics.CustomEvent("Continue Ads Off");
                HandleShowResult(ShowResult.Finished);
                return;
            } else if (!Advertisement.IsReady("rewardedVideo")) {
                Analytics.CustomEvent("Continue Video Not Ready");
                HandleShowResult(ShowResult.Finished);
                return;
            }
            Analytics.CustomEvent("Continue Video");

            // disable all controls when showing an ad
            Button continueButton = panelEndGame.transform.Find("root/Continue Playing/BTTN_Main").GetComponent<Button>();
            continueButton.interactable = false;
            GameObject btnText = panelEndGame.transform.Find("root/Continue Playing/BTTN_Main/to Continue").gameObject;
            btnText.SetActive(false);
            GameObject btnLoading = panelEndGame.transform.Find("root/Continue Playing/BTTN_Main/loading").gameObject;
            btnLoading.SetActive(true);
            GameObject iconTV = panelEndGame.transform.Find("root/Continue Playing/TV").gameObject;
            iconTV.SetActive(false);

            var options = new ShowOptions {
                resultCallback = HandleShowResult
            };
            Advertisement.Show("rewardedVideo", options);
        }
    }

    /// <summary>
    /// Only a finished ad grants the continue; a skipped or failed one is just logged.
    /// </summary>
    void HandleShowResult(ShowResult result) {
        switch (result) {
            case ShowResult.Finished:
                Analytics.CustomEvent("Reward Fullfilled");
                ContinueFulfilled();
                break;
            case ShowResult.Skipped:
                Debug.Log("The ad was skipped before reaching the end.");
                Analytics.CustomEvent("Reward Skipped");
                break;
            case ShowResult.Failed:
                Debug.LogError("The ad failed to be shown.");
                Analytics.CustomEvent("Reward Failed");
                break;
        }
    }

    /// <summary>
    /// Makes the continue button non-interactable and shows the high-score effect when the current
    /// score ties or beats the best.
    /// </summary>
    public void ContinueAnimationEnded() {
        // turn button off immediately so it can't be pressed while the score is animating
        Button continueButton = panelEndGame.transform.Find("root/Continue Playing/BTTN_Main").GetComponent<Button>();
        continueButton.interactable = false;
        if (scoreManager.getBestScore() <= scoreManager.getCurrentScore()) {
            panelEndGame.transform.Find("Hi_Score_particle").gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// The guard keeps a late or repeated ad callback from granting a second continue or acting
    /// outside the end screen. The cleared boxes go through the normal Erasure path, which ends in
    /// TurnEnd and StartTurn, and currentTop is left as it was, so the same pending boxes are
    /// dropped again.
    /// </summary>
    void ContinueFulfilled() {
        if (!continueUsed && (gameState == State.GameEnd || gameState == State.GameEndStart)) {
            panelEndGame.gameObject.SetActive(false);
            foreach (var gm in objectsHideEndGame)
                gm.gameObject.SetActive(true);

            fieldUI.HideGameEnd();
            var continuedErases = field.EraseTop();
            fieldUI.Erase(continuedErases);
            scoreCycle = 0;
            switchState(State.Erasure);

            continueUsed = true;
        }
    }

    /// <summary>
    /// Refreshes both score labels; the best-score decorations show whenever the current score ties
    /// or beats the best.
    /// </summary>
    void updateScore() {
        int score = scoreManager.getCurrentScore();
        scoreCurrent.text = score.ToString("0000");
        int best = scoreManager.getBestScore();
        scoreBest.text = best.ToString("0000");
        foreach (var gm in scoreBestDecorations)
            gm.gameObject.SetActive(score >= best);
    }

    /// <summary>
    /// A zero or negative bonus shows nothing; otherwise the text is switched off, updated and on
    /// again, and the timer is set so Update hides it after flashDelay seconds.
    /// </summary>
    void displayFlashScore(int score) {
        if (score > 0) {
            scoreFlash.gameObject.SetActive(false);
            scoreFlash.text = "+" + score;
            scoreFlash.gameObject.SetActive(true);
            flashRemain = flashDelay;
        }
    }

    /// <summary>
    /// True when PurchaseController.instance.validate() returns true; the interstitial ad is then
    /// skipped and the continue needs no rewarded video.
    /// </summary>
    bool AdsOff() {
        return PurchaseController.instance.validate();
    }
}
