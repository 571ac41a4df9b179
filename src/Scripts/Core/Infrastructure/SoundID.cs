/// <summary>
/// Numbers sound cues in blocks of a hundred per area, so Footstep is 100 and Jump 101, and growing
/// one block leaves the others' values unchanged; WorkbenchWin is pinned at 412 after
/// WorkbenchZoneExit's 410, and ambience uses 1200 while listed beside music at 900.
/// </summary>
public enum SoundID
{
	// Player
	Footstep = 100,
	Jump,
	Land,
	LadderClimb,

	// Digging
	PickaxeSwing = 200,
	PickaxeHitDirt,
	PickaxeHitStone,
	PickaxeHitOre,
	BlockBreak,
	Invulnerable,

	// Inventory
	ItemPickup = 300,
	InventoryFull,

	// Forge / crafting
	HammerHit = 400,
	Bellows,
	Furnace,
	Quench,
	CraftComplete,
	ForgeMiss,
	AnvilSuccess,
	AnvilFail,
	AnvilWin,
	WorkbenchZoneEnter,
	WorkbenchZoneExit,
	WorkbenchWin = 412,
    WorkbenchTensionLoop,
	CallToReception,
	GrindstoneNormal,
	GrindstoneWin,
	GrindstoneTouch,
	GrindstoneMiss,

	// Buildings
	BuildingPlace = 500,
	BuildingRemove,
	BuildingComplete,

	// World events
	DoorOpen = 600,
	DoorClose,
	Rooster,
	SecretRoomReveal,

	// UI
	UISelect = 700,
	UIConfirm,
	UIBack,
	UIShow,
	UINotification,
	Quest,
	Click,

	// Dialogue
	DialogueType = 800,

	// Music / ambience
	MusicForge = 900,
	MusicMine,
	MusicMainMenu,
	AmbienceForge = 1200,
	AmbienceMine,

	// Shop
	Buy = 1000,
	Sell,

	// Horse
	HorseFootstep = 1100,
}
