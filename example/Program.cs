// Plays the game's part: loads the mod through its [ModInitializer] start, shows a few cards the
// way the game does, and prints what a player would see. The argument is the folder used as res://.
using System.Reflection;
using Example.Cards;
using Godot;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Cards;
using MegaCrit.Sts2.Core.Nodes.Cards.Holders;
using MegaCrit.Sts2.Core.Nodes.HoverTips;
using MegaCrit.Sts2.Core.Nodes.Screens;

Environment.CurrentDirectory = Path.GetFullPath(args.Length > 0 ? args[0] : "example/sample");
// Runs the initializer named by the mod assembly's [ModInitializer] class, as the game would
// before any card is shown.
ModLoader.Initialize(Assembly.Load("mivira"));

// Root is already in the tree, so nodes added under it enter at once and their _EnterTree runs,
// parent first.
var tree = new SceneTree();
foreach (CardModel model in new CardModel[] { new Strike(), new Ward(), new Bloom(), new Echo(), new Ember() })
{
    Console.WriteLine($"\n== {model.GetType().FullName} ({model.Type}, {model.Rarity})");
    // Position feeds the tip side: the holder's middle is at 200 + 300 × 0.5 = 350, which is not
    // past half of a 1920 screen, so its tips open on the right.
    var holder = new NCardHolder { Name = "Holder", Position = new Vector2(200f, 600f), Size = NCard.defaultSize };
    tree.Root.AddChild(holder);
    holder.SetCard(new NCard { Model = model });
    holder.CardNode!.UpdateVisuals(PileType.Hand, CardPreviewMode.Normal);
    Dump(holder.CardNode, "");

    Console.WriteLine("-- hovered in its holder:");
    holder.OnMouseEntered();
    PrintTipSets();

    Console.WriteLine("-- on the inspect screen:");
    var screen = new NInspectCardScreen();
    tree.Root.AddChild(screen);
    screen.Open(model);
    PrintTipSets();

    Console.WriteLine("-- as a tiny card:");
    var tiny = new NTinyCard();
    // The tiny card is never added to the tree, so only SetCard's banner tint shows in its dump.
    tiny.SetCard(model);
    Dump(tiny, "");
}

static void PrintTipSets()
{
    foreach (var set in NHoverTipSet.Shown)
    {
        Console.WriteLine($"tip set: {set.Alignment} of {set.AlignedTo?.Name}");
        foreach (var tip in set.Tips)
        {
            Console.WriteLine($"  {tip.Title}: {tip.Description}");
        }
    }

    // Clearing keeps one view's tips out of the next print.
    NHoverTipSet.Clear();
}

static void Dump(Node node, string indent)
{
    var line = $"{indent}{node.Name} [{node.GetType().Name}]";
    if (node is CanvasItem item)
    {
        line += item.Visible ? " visible" : " hidden";
        line += item.SelfModulate == Colors.White ? "" : $" modulate={item.SelfModulate}";
        line += item.Material == null ? "" : $" material={item.Material.ResourcePath}";
    }

    if (node is TextureRect { Texture: { } texture })
    {
        // A texture without a resource path, such as one built from an image, is shown by its type
        // name.
        line += $" texture={(texture.ResourcePath == "" ? texture.GetType().Name : texture.ResourcePath)}";
    }

    if (node is Control control)
    {
        line += $" at {control.Position} size {control.Size}";
    }

    var text = node switch { Label label => label.Text, RichTextLabel label => label.Text, _ => "" };
    line += text == "" ? "" : $" text=\"{text}\"";
    line += node is AnimatedSprite2D sprite ? (sprite.IsPlaying() ? " playing" : " stopped") : "";
    Console.WriteLine(line);
    foreach (var child in node.GetChildren())
    {
        Dump(child, indent + "  ");
    }
}
