namespace Microsoft.Xna.Framework { class Placeholder {} }
namespace Microsoft.Xna.Framework.Graphics { class Placeholder {} }
namespace Microsoft.Xna.Framework.Graphics.PackedVector { class Placeholder {} }
namespace Microsoft.Xna.Framework.Content { class Placeholder {} }
namespace Microsoft.Xna.Framework.Input { class Placeholder {} }
namespace Microsoft.Xna.Framework.Audio { class Placeholder {} }
namespace Microsoft.Xna.Framework.Media { class Placeholder {} }
namespace Microsoft.Xna.Framework.GamerServices { class Placeholder {} }
