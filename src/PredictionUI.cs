/*
 * Animates the row of upcoming boxes above the field. AddAnim records, for each destination
 * column, which column its box comes from, and either reuses that box or spawns a new one. DoAnim
 * is called repeatedly with a progress time and slides each box along an animation curve, while
 * two conveyor belts and a set of rollers move in step with that slide. SetDimentions must run
 * first, because it supplies the cell size, left edge and belt and roller measurements that both
 * methods use. When a slide finishes, the belt positions and roller angle it reached become the
 * starting points for the next one.
 */
using UnityEngine;

public class PredictionUI : MonoBehaviour
{
    float size;
    float startx;
    public GameObject boxPrefab;

    public AnimationCurve trajectory;
    public float speed = 10f;

    /// <summary>
    /// Both arrays are indexed by destination column: next holds the box headed there, and origin
    /// holds the column it starts from. For a newly spawned box, that column may lie outside the
    /// field.
    /// </summary>
    BoxUI[] next = new BoxUI[Field.N_COLS];
    int[] origin = new int[Field.N_COLS];

    float beltsBorder;
    float bottomBeltStartX;
    float bottomBeltWidth;
    public GameObject[] bottomBelt;
    float topBeltStartX;
    float topBeltWidth;
    public GameObject[] topBelt;

    public GameObject[] rotationObjects;
    float rotationRadius;
    float rotationStart;
    
    public void SetDimentions(float cellsize, float left)
    {
        size = cellsize;
        startx = left;

        var rt = topBelt[0].GetComponent<RectTransform>();
        topBeltStartX = rt.anchoredPosition.x;
        topBeltWidth = rt.sizeDelta.x;

        rt = bottomBelt[0].GetComponent<RectTransform>();
        bottomBeltStartX = rt.anchoredPosition.x;
        bottomBeltWidth = rt.sizeDelta.x;

        rt = rotationObjects[0].GetComponent<RectTransform>();
        // Effective radius in parent units, computed as width times scale, halved; DoAnim uses it
        // to turn the distance slid into a rolling angle.
        rotationRadius = rt.sizeDelta.x * rt.localScale.x / 2f;

        // Boundary past which the first belt segment wraps: the first top segment's x plus half
        // its width.
        beltsBorder = topBeltStartX + topBeltWidth / 2f;
    }

    public void ResetPredictions()
    {
        for (int i = 0; i < Field.N_COLS; i++)
        {
            RemovePrediction(i);
        }
    }

    public void RemovePrediction(int col)
    {
        if (next[col] != null)
        {
            Destroy(next[col].gameObject);
            next[col] = null;
        }
    }

    public void AddAnim(int src, int dst, int color)
    {
        origin[dst] = src;

        // Clearing dst first drops any box already predicted there, unless that box is staying in
        // place.
        if (src != dst)
        {
            RemovePrediction(dst);
        }

        // An existing box moves from columns 0 to 6. In every other case a new box is spawned
        // at src's x and slides to dst.
        if (src >= 0 && src < Field.N_COLS && next[src] != null)
        {
            if (src != dst)
            {
                next[dst] = next[src];
                next[src] = null;
            }
        }
        else
        {
            var copy = Instantiate(boxPrefab);
            var rt = copy.GetComponent<RectTransform>();
            rt.SetParent(transform, false);
            rt.sizeDelta = new Vector2(size, size);
            var boxUI = copy.GetComponent<BoxUI>();
            boxUI.setType(color);
            next[dst] = boxUI;

            // A spawned box starts at src's column x, so a src outside the field places it off to
            // the side; DoAnim then slides it toward dst.
            rt.anchoredPosition = new Vector2(startx + size * src, 0);
        }
    }

    public bool DoAnim(float dt)
    {
        bool stillAnimating = false;
        float offset = 0;

        for (int i = 0; i < next.Length; i++)
        {
            if (next[i] != null)
            {
                float fromx = startx + size * origin[i];
                float tox = startx + size * i;
                float delta = tox - fromx;

                // Progress grows with dt. For a rightward move with size 100, speed 10 and a
                // three-column shift (delta 300), dt 0.15 gives part 0.5, and dt 0.3 reaches 1.
                float part = speed * dt * size / delta;
                if (part >= 1)
                {
                    part = 1;
                }
                else
                {
                    stillAnimating = true;
                }

                // offset keeps the value from the last box processed, and that single distance
                // drives the belts and rollers below.
                offset = delta * trajectory.Evaluate(part);
                next[i].GetComponent<RectTransform>().anchoredPosition = new Vector2(fromx + offset, 0);
            }
        }

        float hardshift = 0;
        for (int i = 0; i < bottomBelt.Length; i++)
        {
            var rt = bottomBelt[i].GetComponent<RectTransform>();
            var pos = rt.anchoredPosition;
            pos.x = bottomBeltStartX + i * bottomBeltWidth - offset;
            // Once the first segment slides half a width past the border, every segment is shifted
            // right by one width so the belt appears to loop.
            if (i == 0 && pos.x < beltsBorder - bottomBeltWidth / 2f)
            {
                hardshift = bottomBeltWidth;
            }
            pos.x += hardshift;
            rt.anchoredPosition = pos;
        }
        if (!stillAnimating)
        {
            // Only a finished slide commits the start position, so every intermediate frame
            // measures from the same origin.
            bottomBeltStartX = bottomBelt[0].GetComponent<RectTransform>().anchoredPosition.x;
        }

        hardshift = 0;
        for (int i = 0; i < topBelt.Length; i++)
        {
            var rt = topBelt[i].GetComponent<RectTransform>();
            var pos = rt.anchoredPosition;
            // The top belt moves opposite to the bottom one, and it wraps back by one width when
            // its first segment passes the border.
            pos.x = topBeltStartX + i * topBeltWidth + offset;
            if (i == 0 && pos.x > beltsBorder + topBeltWidth / 2f)
            {
                hardshift = topBeltWidth;
            }
            pos.x -= hardshift;
            rt.anchoredPosition = pos;
        }
        var rtTop = topBelt[0].GetComponent<RectTransform>();
        if (!stillAnimating)
        {
            topBeltStartX = rtTop.anchoredPosition.x;
        }

        // Converts distance into degrees of rolling. With radius 50 the circumference is about
        // 314, so an offset of 314 lowers the angle by 360 degrees.
        float angle = rotationStart - 360f / (2 * Mathf.PI * rotationRadius) * offset;
        var rotation = Quaternion.AngleAxis(angle, Vector3.forward);
        foreach (var o in rotationObjects)
        {
            var rt = o.GetComponent<RectTransform>();
            rt.rotation = rotation;
        }
        if (!stillAnimating)
        {
            rotationStart = angle;
        }


        // False means every box has reached its column and the new belt and roller starts have
        // been stored.
        return stillAnimating;
    }
}
