/*
 * Forwards trigger events from a collider to one bound target: a Stage4 tile with its row and
 * column, a hazard trigger, or a finish trigger. Each Bind clears the other targets, and ClearBind
 * detaches all of them.
 */
using TallaFen.TS.Gameplay;
using UnityEngine;

[DisallowMultipleComponent]
public class StalkerTriggerRelay : MonoBehaviour
{
    private StalkerHazardTrigger _hazard;
    private StalkerFinishTrigger _finish;

    public void Bind(StalkerHazardTrigger hazard)
    {
        _hazard = hazard;
        _finish = null;
        _stage4Tile = null;
        _stage4Row = -1;
        _stage4Col = -1;
    }

    public void Bind(StalkerFinishTrigger finish)
    {
        _finish = finish;
        _hazard = null;
        _stage4Tile = null;
        _stage4Row = -1;
        _stage4Col = -1;
    }

    private StalkerStage4TilePlatform _stage4Tile;
    private int _stage4Row = -1;
    private int _stage4Col = -1;

    public void Bind(StalkerStage4TilePlatform tile, int row, int col)
    {
        _stage4Tile = tile;
        _stage4Row = row;
        _stage4Col = col;
        _hazard = null;
        _finish = null;
    }

    public void ClearBind()
    {
        _hazard = null;
        _finish = null;
        _stage4Tile = null;
        _stage4Row = -1;
        _stage4Col = -1;
    }

    /// <summary>
    /// A bound Stage4 tile takes priority. Enter and stay both report a phantom crossing, the
    /// finish target hears only enter, and exit reaches only the hazard.
    /// </summary>
    private void OnTriggerEnter(Collider other)
    {
        if (_stage4Tile != null)
        {
            _stage4Tile.NotifyPhantomCrossing(other, _stage4Row, _stage4Col);
            return;
        }

        if (_hazard != null)
        {
            _hazard.NotifyColliderEnter(other, this);
            return;
        }

        if (_finish != null)
            _finish.NotifyColliderEnter(other, this);
    }

    private void OnTriggerStay(Collider other)
    {
        if (_stage4Tile != null)
        {
            _stage4Tile.NotifyPhantomCrossing(other, _stage4Row, _stage4Col);
            return;
        }

        if (_hazard != null)
            _hazard.NotifyColliderStay(other, this);
    }

    private void OnTriggerExit(Collider other)
    {
        if (_hazard != null)
            _hazard.NotifyColliderExit(other, this);
    }
}
