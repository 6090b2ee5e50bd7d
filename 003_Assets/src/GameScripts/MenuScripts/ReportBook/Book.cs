using UnityEngine;

/// <summary>
/// The report book whose pages the player opens; Book_Manager is the book of the game.
/// </summary>
public abstract class Book : MonoBehaviour
{
}
