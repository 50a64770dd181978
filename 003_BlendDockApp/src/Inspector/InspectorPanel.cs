// TODO-SKELETON
namespace BlendDock.App.Inspector;
public partial class InspectorPanel : UserControl { }
