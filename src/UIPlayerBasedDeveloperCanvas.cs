/*
 * Defines DEVELOPER_UI for this file and declares an empty player-based canvas.
 */
#define DEVELOPER_UI

public class UIPlayerBasedDeveloperCanvas : UIPlayerBasedCanvas
{
}
