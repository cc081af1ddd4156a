/*
 * Freemode canvas that adds nothing to the base player canvas.
 */
using UnityEngine;

public class UIPlayerBasedFreemodeCanvas : UIPlayerBasedCanvas
{
    
}
