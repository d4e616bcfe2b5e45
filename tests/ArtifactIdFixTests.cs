/*
 * Checks that ArtifactIdFix gives an artifact item a free content id of its own when its id
 * clashes with a prop in the prop database, and that the content event mapper turns each id back
 * into that item's prop. The reassignment log is expected between a mark taken just before the
 * first GetID call and its return. A later item is checked to be numbered on a following lookup
 * without renumbering the earlier ones.
 */
using System.Linq;
using DefaultNamespace.ContentEvents;
using Zorro.Core;
using Xunit;

namespace Tests;

public class ArtifactIdFixTests : GameTest
{
    private static PropContent Prop(ushort id, bool artifact = true)
    {
        var prop = new PropContent();
        prop.id = id;
        prop.isArtifact = artifact;
        return prop;
    }

    private static Item Item(byte id, string name, PropContent content)
    {
        var item = new Item();
        item.id = id;
        item.displayName = name;
        item.content = content;
        return item;
    }

    [Fact]
    public void ModdedArtifactsGetContentIdsOfTheirOwn()
    {
        PropContent dbSkull = Prop(2), dbArtifact = Prop(1901);
        SingletonAsset<PropContentDatabase>.Instance.Objects = new[] { Prop(1, false), dbSkull, null, dbArtifact };
        ContentEventIDMapper.GeneratedEvents[1900] = () => new ArtifactContentEvent();
        // Ruby (item 3) is expected at 1902 before Gold Skull (item 5) at 1903, the first numbers
        // after the generated 1900 and the database's 1901. Jade's 1950 and the non-artifact Rope
        // keep their ids.
        Item skull = Item(5, "Gold Skull", Prop(2)), ruby = Item(3, "Ruby", Prop(2500)), jade = Item(7, "Jade", Prop(1950));
        Item plain = Item(4, "Rope", Prop(1, false)), vanilla = Item(6, "Old Skull", dbSkull);
        var items = SingletonAsset<ItemDatabase>.Instance;
        items.Objects = new[] { skull, null, ruby, jade, plain, vanilla };

        long mark = Game.Mark();
        Assert.Equal(1903, new ArtifactContentEvent { content = skull.content }.GetID());
        string log = Game.LogSince(mark);
        Assert.Contains("Ruby: content id 2500 belongs to another prop, using 1902", log);
        Assert.Contains("Gold Skull: content id 2 belongs to another prop, using 1903", log);
        Assert.Equal(new ushort[] { 1902, 1950, 1, 2 }, new[] { ruby, jade, plain, vanilla }.Select(i => i.content.id));

        var read = Assert.IsType<ArtifactContentEvent>(ContentEventIDMapper.GetContentEvent(1903));
        Assert.Same(skull.content, read.content);
        Assert.Same(dbSkull, ((ArtifactContentEvent)ContentEventIDMapper.GetContentEvent(2)).content);
        Assert.Same(jade.content, ((ArtifactContentEvent)ContentEventIDMapper.GetContentEvent(1950)).content);

        Item late = Item(9, "Opal", Prop(1));
        items.Objects = items.Objects.Append(late).ToArray();
        Assert.Same(late.content, ((ArtifactContentEvent)ContentEventIDMapper.GetContentEvent(1904)).content);
        Assert.Equal(1903, skull.content.id);
    }
}
