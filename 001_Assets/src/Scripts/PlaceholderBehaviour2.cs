/*
 * Declares an empty MonoBehaviour with no fields or behaviour of its own.
 */
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
public class PlaceholderBehaviour2 : MonoBehaviour
{
  
}
