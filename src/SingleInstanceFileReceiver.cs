/*
 * Declares an empty Unity component with no fields, handlers or behaviour.
 */
using UnityEngine;

public class SingleInstanceFileReceiver : MonoBehaviour
{
}
