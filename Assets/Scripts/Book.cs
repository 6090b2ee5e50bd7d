using UnityEngine;

/// <summary>
/// A page of the report book (Book_Manager's pages); the tutorial's steps name the page they wait for.
/// </summary>
public class Book : MonoBehaviour
{
}
