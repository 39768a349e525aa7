/*
 * Forwards left-button drops and clicks on one socket's UI element to the static socket window,
 * which identifies the socket by index.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimWeaponGems;

internal sealed class WeaponSocketTarget : MonoBehaviour, IDropHandler, IPointerClickHandler, ICanvasRaycastFilter
{
    /// <summary>
    /// Socket number reported to the window; it stays 0 unless the creator sets it.
    /// </summary>
    internal int Index;

    /// <summary>
    /// Hits outside the socket's own shape are rejected, so they reach elements behind it.
    /// </summary>
    public bool IsRaycastLocationValid(Vector2 point, Camera camera)
    {
        return WeaponSocketWindow.SocketContains((RectTransform)transform, point, camera);
    }

    public void OnDrop(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            WeaponSocketWindow.ReleaseOnSocket(Index);
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            WeaponSocketWindow.ClickSocket(Index);
        }
    }
}
