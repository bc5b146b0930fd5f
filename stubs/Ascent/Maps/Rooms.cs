// Stand-in for the game (Ascent): rooms, marked by hand (the game finds them from walls and doors).
using System.Collections.Generic;
using Godot;

namespace Ascent.Maps;

public partial class RoomManager
{
    /// <summary>Makes these tiles one room, enclosed unless <paramref name="outdoors"/>.</summary>
    public Room MakeRoom(IEnumerable<Vector3I> tiles, bool outdoors = false)
    {
        var room = new Room { IsOutdoors = outdoors };
        foreach (var t in tiles) rooms[t] = new RoomData { parentRoom = room };
        return room;
    }
}
