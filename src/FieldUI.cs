/*
 * Draws and animates the grid of box objects, keeping a row-by-column array of BoxUI that mirrors
 * the board and converting between grid cells and anchored positions inside this RectTransform.
 * Start computes the cell size and offsets that every position method uses, so the other methods
 * depend on it having run. Fall and PredictionFall move array entries at once and record start
 * points; Update then drops each box under constant acceleration until it reaches its target cell.
 * Erase takes boxes out of the array at once and hides them, and Update destroys them after a
 * fixed time. Hint, finger, bonus text and game-end overlays are placed at cell centers.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using DG.Tweening;

public class FieldUI : MonoBehaviour {

    public GameObject boxPrefab;

    /// <summary>
    /// Offset of the grid inside the parent, added to every cell position by GetPos; startx centers
    /// the grid horizontally and starty keeps it at the bottom.
    /// </summary>
    float startx;
    float starty;
    /// <summary>
    /// Lower-left corner of the parent rect in its local space; GetCol and GetRow subtract it to
    /// turn a local position into grid coordinates.
    /// </summary>
    float parentx;
    float parenty;

    /// <summary>
    /// Height left over above the grid; PredictionFall adds it so new boxes start at the top of the
    /// parent area instead of just above the top row.
    /// </summary>
    float gapy;

    /// <summary>
    /// Indexed [row, col], with row 0 lowest because GetPos grows y with the row; null marks an
    /// empty cell.
    /// </summary>
    BoxUI[,] boxes = new BoxUI[Field.N_ROWS, Field.N_COLS];

    float size;
    Vector2 sizeVector;


    bool falling = false;
    float fallingStart;
    /// <summary>
    /// fallingSource[i] holds the start x and y for fallingDest[i]; the two lists stay parallel.
    /// </summary>
    List<float[]> fallingSource = new List<float[]>();
    List<Box> fallingDest = new List<Box>();
    /// <summary>
    /// In units per second squared; at 10000 a box has dropped 10000 * 0.1 * 0.1 / 2 = 50 units
    /// after 0.1 seconds.
    /// </summary>
    public float CONST_FALL_ACCEL = 10000;

    bool erasing = false;
    float erasingStart;
    public GameObject eraseParticles;
    /// <summary>
    /// Boxes already removed from the grid that are still showing their particle effect.
    /// </summary>
    List<BoxUI> erasingBoxes = new List<BoxUI>();
    public float CONST_ERASE_TIME = 0.5f;

    public GameObject groupBonusPrefab;
    public float CONST_BONUS_REMOVE_DELAY;

    public GameObject hintObject;

    public GameObject fingerPrefab;
    GameObject fingerInstance = null;

    public GameObject gameEndPrefabContinue;
    public GameObject gameEndPrefabFinal;
    GameObject gameEndInstance = null;

    // Use this for initialization
    void Start() {
        RectTransform parentRect = GetComponent<RectTransform>();
        Vector2 parentSize = parentRect.rect.size;
        // Calculate parent's origin.
        parentx = parentRect.rect.xMin;
        parenty = parentRect.rect.yMin;
        // Calculate box's physical size.
        size = Mathf.Min(parentSize.x / Field.N_COLS, parentSize.y / Field.N_ROWS);
        sizeVector = new Vector2(size, size);
        // Calculate offset of origins.
        startx = (parentRect.rect.width - Field.N_COLS * size) / 2;
        starty = 0;

        gapy = parentSize.y - Field.N_ROWS * size;

        // The prefab's sizeDelta is scaled by one and a half cells, so it acts as a relative size.
        hintObject.GetComponent<RectTransform>().sizeDelta *= size * 1.5f;
    }

    public void SetupPredictions(PredictionUI ui)
    {
        // Gives the predictions the same cell size and horizontal offset so they line up with the
        // columns.
        ui.SetDimentions(size, startx);
    }


    public BoxUI Add(int row, int col, int type) {
        // Create box instance.
        GameObject go = Instantiate(boxPrefab);
        RectTransform rt = go.GetComponent<RectTransform>();
        // Set the box's parent and specify its transform.
        rt.SetParent(transform, false);
        // Set the box to lower.
        rt.SetAsFirstSibling();
        // Set the box's physical size.
        rt.sizeDelta = sizeVector;
        // Store the box.
        BoxUI box = go.GetComponent<BoxUI>();
        box.setType(type);
        // Out-of-grid boxes are created but not stored, so SetPos below finds nothing and leaves
        // them unplaced; callers such as PredictionFall place them themselves.
        if (Field.InBounds(row, col)) {
            boxes[row, col] = box;
        }
        // Return the box.
        SetPos(row, col);
        return box;
    }

    /// <summary>
    /// Returns null outside the grid instead of throwing.
    /// </summary>
    public BoxUI this[int row, int col] {
        get {
            if (Field.InBounds(row, col)) {
                return boxes[row, col];
            } else {
                return null;
            }
        }
    }

    /// <summary>
    /// Returns the column on the field for the given postion.
    /// </summary>
    /// <param name="position"></param>
    /// <returns></returns>
    public int GetCol(Vector2 position) {
        // Subtracting half a cell before rounding acts as a floor: with size 100, a local x of 151
        // gives round(1.01) = column 1 and 250 gives column 2.
        return Mathf.RoundToInt((position.x - parentx - startx - size / 2) / size);
    }

    /// <summary>
    /// Returns the row on the field for the given postion.
    /// </summary>
    /// <param name="position"></param>
    /// <returns></returns>
    public int GetRow(Vector2 position) {
        return Mathf.RoundToInt((position.y - parenty - starty - size / 2) / size);
    }

    /// <summary>
    /// Takes floats so callers can ask for positions between cells.
    /// </summary>
    public Vector2 GetPos(float row, float col) {
        float x = startx + size * col;
        float y = starty + size * row;
        return new Vector2(x, y);
    }

    public void SetPos(int row, int col) {
        BoxUI box = this[row, col];
        if (box != null) {
            DoSetPos(box, row, col);
        }
    }

    private void DoSetPos(BoxUI box, int row, int col) {
        RectTransform rt = box.GetComponent<RectTransform>();
        rt.anchoredPosition = GetPos(row, col);
    }

    /// <summary>
    /// Swaps in the array first so SetPos finds each box at its new cell; there is no bounds check,
    /// so the neighbor cell must lie inside the grid.
    /// </summary>
    public void Move(int row, int col, int dy, int dx) {
        // Swap them inside the array.
        BoxUI temp = boxes[row, col];
        boxes[row, col] = boxes[row + dy, col + dx];
        boxes[row + dy, col + dx] = temp;
        // Change their visual positions.
        SetPos(row, col);
        SetPos(row + dy, col + dx);
    }

    /// <summary>
    /// Snaps every falling box to its destination; it serves both to cancel and, from Update, to
    /// finish a fall.
    /// </summary>
    public void AbortFall() {
        if (!falling) return;

        falling = false;
        foreach (var dest in fallingDest) {
            SetPos(dest.Row, dest.Col);
        }
    }

    /// <summary>
    /// Each pair maps a source cell (Key) to a destination (Value); the array is updated now while
    /// the box stays drawn at its source until Update moves it.
    /// </summary>
    public void Fall(List<KeyValuePair<Box, Box>> boxes) {
        if (falling) AbortFall();

        falling = true;
        fallingSource.Clear();
        fallingDest.Clear();
        fallingStart = Time.time;
        foreach (var box in boxes) {
            Vector2 source = GetPos(box.Key.Row, box.Key.Col);
            fallingSource.Add(new float[] { source.x, source.y });
            fallingDest.Add(box.Value);

            // Update the current game state.
            this.boxes[box.Value.Row, box.Value.Col] = this.boxes[box.Key.Row, box.Key.Col];
            // Pairs are applied in list order, each clearing its source cell after copying.
            this.boxes[box.Key.Row, box.Key.Col] = null;
        }
    }

    /// <summary>
    /// New boxes are created just above the top row, shifted up by gapy, and fall into the given
    /// destination cells.
    /// </summary>
    public void PredictionFall(List<Box> destinations)
    {
        if (falling) AbortFall();

        falling = true;
        fallingSource.Clear();
        fallingDest.Clear();
        fallingStart = Time.time;
        foreach (var box in destinations)
        {
            Box source = new Box();
            source.Col = box.Col;
            source.Row = Field.N_ROWS;
            Vector2 pos = GetPos(source.Row, source.Col);
            pos.y += gapy;
            fallingSource.Add(new float[] { pos.x, pos.y });
            fallingDest.Add(box);
            // Row N_ROWS is out of bounds, so Add neither stores nor positions this box; the next
            // lines do both.
            BoxUI boxui = Add(source.Row, source.Col, box.Type);
            boxui.GetComponent<RectTransform>().anchoredPosition = pos;
            // Update the current game state.
            this.boxes[box.Row, box.Col] = boxui;
        }
    }

    public bool StillFalling() {
        return falling;
    }


    /**
     * ========================================================================
     * Erasing boxes!
     * ========================================================================
     */

    public void AbortErase() {
        // Particle effects are children of the boxes, so destroying a box removes its effect too.
        if (!erasing) return;

        erasing = false;
        foreach (var box in erasingBoxes) {
            Destroy(box.gameObject);
        }
        erasingBoxes.Clear();
    }

    public void Erase(List<Box> boxes) {
        if (erasing) AbortErase();

        erasing = true;
        erasingBoxes.Clear();
        erasingStart = Time.time;
        foreach (var box in boxes) {
            // Clearing the cell right away lets falling boxes take it while the faded box still
            // shows its particles.
            BoxUI b = this.boxes[box.Row, box.Col];
            erasingBoxes.Add(b);
            this.boxes[box.Row, box.Col] = null;

            // Add the implosion / explosion effect.
            GameObject particlesObj = Instantiate(eraseParticles);
            RectTransform particlesRT = particlesObj.GetComponent<RectTransform>();
            particlesRT.SetParent(b.gameObject.transform, false);
            particlesRT.anchorMin = Vector2.zero;
            particlesRT.anchorMax = Vector2.one;
            particlesRT.rotation = Quaternion.AngleAxis(Random.value * 360, new Vector3(0, 0, 1));
            // Random scale between 0.7 and 1.1, with a random spin, so effects differ from box to
            // box.
            float scale = 0.7f + (0.4f * Random.value);
            particlesRT.localScale = new Vector3(scale, scale, 1);
            // Fade out the box.
            Color col = b.GetComponent<Image>().color;
            // Only the image becomes transparent; the object stays alive so its child particles
            // keep playing until AbortErase.
            col.a = 0;
            b.GetComponent<Image>().color = col;
        }
    }

    public bool StillErasing() {
        return erasing;
    }

    // Update is called once per frame
    void Update() {
        if (falling) {
            float dt = Time.time - fallingStart;

            bool keepGoing = false;

            for (int b = 0; b < fallingSource.Count; b++) {
                // Looks the box up at its destination, which works because Fall and PredictionFall
                // already moved it there in the array.
                BoxUI box = this.boxes[fallingDest[b].Row, fallingDest[b].Col];
                // Calculate new 'y' position.
                Vector2 npos = new Vector2(fallingSource[b][0], fallingSource[b][1] - (CONST_FALL_ACCEL * dt * dt / 2));
                // Get target position.
                Vector2 dpos = GetPos(fallingDest[b].Row, fallingDest[b].Col);

                // Boxes still above their target keep the fall going; any box that reached it
                // snaps exactly onto its cell.
                if (npos.y > dpos.y) {
                    box.GetComponent<RectTransform>().anchoredPosition = npos;
                    keepGoing = true;
                } else {
                    box.GetComponent<RectTransform>().anchoredPosition = dpos;
                }
            }

            // Stop falling when there's no one to fall.
            if (!keepGoing) {
                AbortFall();
            }
        }

        if (erasing) {
            float dt = Time.time - erasingStart;

            // Faded boxes are destroyed once CONST_ERASE_TIME seconds have passed.
            if (dt > CONST_ERASE_TIME) {
                AbortErase();
            }
        }

    }

    /**
     * Convert field size to box size
     */
    public float GetSize() {
        return size;
    }

    public void Clear() {
        // Stops the fall first so Update does not touch boxes that are about to be destroyed.
        AbortFall();
        // Erase all boxes.
        for (int r = 0; r < Field.N_ROWS; r++) {
            for (int c = 0; c < Field.N_COLS; c++) {
                if (boxes[r, c] != null) {
                    Destroy(boxes[r, c].gameObject);
                    boxes[r, c] = null;
                }
            }
        }

        HideFinger();

        // End game notifier.
        HideGameEnd();
    }

    /**
     * Shows the bonus text over the given position.
     */
    public void AddBonusText(float row, float col, int score) {
        GameObject bonusTextObj = Instantiate(groupBonusPrefab);
        RectTransform bonusTextRT = bonusTextObj.GetComponent<RectTransform>();
        bonusTextRT.SetParent(transform, false);
        // Center in the middle of the target location.
        bonusTextRT.anchoredPosition = GetPos(row, col) + sizeVector / 2;
        // Set the text.
        bonusTextObj.GetComponent<Text>().text = "+" + score;
        // Make the notifier to disappear after some time.
        Destroy(bonusTextObj.gameObject, CONST_BONUS_REMOVE_DELAY);
    }


    /**
     * Shows a hint for swipping bevtween the given boxes.
     * box1, box2 - any boxes can be passed as long
     *  as they are adjacent.
     */
    public void ShowHint(Box box1, Box box2) {
        // The lower row and column of the adjacent pair pick the first cell; the hint is drawn
        // horizontally and turned 90 degrees for a vertical pair.
        int row = Mathf.Min(box1.Row, box2.Row);
        int col = Mathf.Min(box1.Col, box2.Col);

        bool vertical = (box1.Col == box2.Col);

        RectTransform rt = hintObject.GetComponent<RectTransform>();
        rt.anchoredPosition = GetPos(row, col) + sizeVector / 2;
        rt.localRotation = Quaternion.identity;
        if (vertical) {
            rt.RotateAround(rt.transform.position, Vector3.forward, 90);
        }

        // Kills any running tween before starting a new one so loops do not stack; the fade then
        // swings between opaque and 0.2 alpha every 0.7 seconds forever.
        hintObject.GetComponent<Image>().DOKill();
        hintObject.GetComponent<Image>().color = Color.white;
        hintObject.GetComponent<Image>().DOFade(0.2f, 0.7f).SetLoops(-1, LoopType.Yoyo);
        hintObject.gameObject.SetActive(true);
    }

    /**
     * Stops showing the hint.
     */
    public void HideHint() {
        hintObject.gameObject.SetActive(false);
        // The looping fade is killed so it does not keep running on the hidden image.
        hintObject.GetComponent<Image>().DOKill();
    }

    public enum Direction
    {
        UP = 0,
        RIGHT = 1,
        DOWN = 2,
        LEFT = 3,
    }

    public void ShowFinger(int row, int col, Direction dir)
    {
        // Only one finger exists at a time; a previous one is destroyed first.
        HideFinger();

        fingerInstance = Instantiate(fingerPrefab);

        RectTransform rt = fingerInstance.GetComponent<RectTransform>();
        rt.SetParent(transform, false);
        rt.anchoredPosition = GetPos(row, col) + sizeVector / 2;

        // The animator sits on the first child of the finger prefab, and one bool parameter per
        // direction selects the animation.
        Animator anim = rt.GetChild(0).GetComponent<Animator>();
        switch (dir)
        {
            case Direction.UP:
                anim.SetBool("hint_up", true);
                break;
            case Direction.RIGHT:
                anim.SetBool("hint_right", true);
                break;
            case Direction.DOWN:
                anim.SetBool("hint_down", true);
                break;
            case Direction.LEFT:
                anim.SetBool("hint_left", true);
                break;
        }
    }

    public void HideFinger()
    {
        if (fingerInstance != null)
        {
            Destroy(fingerInstance);
            fingerInstance = null;
        }
    }

    public void ShowGameEnd(int row, int col, bool final)
    {
        // Only one game-end notice exists at a time; final selects which prefab is shown.
        HideGameEnd();

        Debug.Log("Showing end game prefab: " + final);
        gameEndInstance = Instantiate(final ? gameEndPrefabFinal : gameEndPrefabContinue);

        RectTransform rt = gameEndInstance.GetComponent<RectTransform>();
        rt.SetParent(transform, false);
        rt.anchoredPosition = GetPos(row, col) + sizeVector / 2;
    }

    public void HideGameEnd()
    {
        if (gameEndInstance != null)
        {
            Destroy(gameEndInstance);
            gameEndInstance = null;
        }
    }

    /// <summary>
    /// Clears the bonus flag on every box still in the grid.
    /// </summary>
    public void HideAllBonuses()
    {
        for (int r = 0; r < Field.N_ROWS; r++)
        {
            for (int c = 0; c < Field.N_COLS; c++)
            {
                if (boxes[r, c] != null)
                {
                    boxes[r, c].setBonus(false);
                }
            }
        }
    }
}
