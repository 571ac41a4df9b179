/*
 * Coordinates switching between the Surface (forge) and Mine modes through a state machine whose
 * Changed event drives camera priority, inventory visibility, HUD panels, scene object activation
 * and music. Entering the mine starts a run: the player's height and inventory totals are
 * recorded, and each frame the depth below the entrance is sent to the HUD. Leaving the mine
 * compares the inventory with that snapshot to show collected resources, and stores the best depth
 * in PlayerPrefs. A rescue exit discards the inventory, moves the player and flags the run so no
 * summary is shown.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Cinemachine;
using Core.Foundation;
using Core.Infrastructure.Foundation;
using GamePlay;

/// <summary>
/// Минимальный координатор switch-перехода между режимами.
/// Переключает камеры, звук, объекты сцены и ведёт учёт забега в шахту.
/// </summary>
public class GameModeController : SingletonMono<GameModeController>
{
	[Header("Camera")]
	[SerializeField] private CinemachineBrain brain;
	[SerializeField] private CinemachineCamera surfaceCamera;
	[SerializeField] private CinemachineCamera mineCamera;
	[Header("Player")]
	[SerializeField] private BuildingPlayer buildingPlayer;
	[Header("Mine Run")]
	[SerializeField, Min(0.01f)] private float metersPerWorldUnit = 1f;
	[Header("Audio")]
	[SerializeField, Min(0f)] private float audioFadeDuration = 2f;

	public List<GameObject> mineObjects = new();
	public List<GameObject> forgeObjects = new();

	private const string MaxDepthPlayerPrefsKey = "HeartOfTheForge.Mine.MaxDepth";
	/// <summary>
	/// Per-item totals at run start, summed across stacks of the same item, so pre-run holdings can
	/// be subtracted from the summary.
	/// </summary>
	private readonly Dictionary<Item, int> inventoryAtRunStart = new();
	private bool mineRunActive;
	/// <summary>
	/// Set by RescueFromMine so the next Mine-to-Surface transition skips the summary and record
	/// update; FinishMineRun clears it.
	/// </summary>
	private bool suppressMineRunSummary;
	private float mineEntranceY;
	private int currentDepth;
	private int deepestRunDepth;

	/// <summary>Основной текущий режим игры (локации). Подписывайтесь на
	/// <see cref="StateMachine{T}.Changed"/> из <see cref="Area"/>.</summary>
	public StateMachine<AreaMode> Area { get; private set; }

	protected override void Awake()
	{
		base.Awake();
		this.Area = new StateMachine<AreaMode>(AreaMode.Surface);
		// Removed again in OnDestroy.
		this.Area.Changed += this.OnAreaChanged;
	}

	private void Start()
	{
		// The current mode is applied directly here, since OnAreaChanged runs only when Changed is
		// raised.
		this.ApplyAreaMode(this.Area.State);
		if (this.Area.State == AreaMode.Mine)
		{
			this.BeginMineRun();
		}
		else
		{
			HUD.I.HideDepth();
		}
	}

	private void Update()
	{
		if (!this.mineRunActive) return;
		this.UpdateMineDepth();
	}

	/// <summary>Включает камеру и правила сцены выбранного режима.</summary>
	public void SetArea(AreaMode mode) => this.Area.Set(mode);

	/// <summary>
	/// Аварийный выход из шахты: эвакуация в Кузницу без итогов забега,
	/// ресурсы из инвентаря теряются.
	/// </summary>
	public bool RescueFromMine(Transform destination)
	{
		// Returns false with no side effects outside the mine or without a destination.
		if (this.Area.State != AreaMode.Mine || destination == null)
		{
			return false;
		}

		// Set before SetArea so that FinishMineRun, reached through OnAreaChanged, takes the
		// silent path.
		this.suppressMineRunSummary = true;
		Inventory.I.DiscardAll();
		CharacterMain player = Singleton<CharacterMain>.I;
		if (player != null)
		{
			player.Stop();
			player.transform.position = destination.position;
			if (player.Health != null)
			{
				player.Health.RestoreFull();
			}
		}
		this.SetArea(AreaMode.Surface);
		return true;
	}

	private void OnAreaChanged(AreaMode previous, AreaMode current)
	{
		// Only Mine-to-Surface and Surface-to-Mine transitions touch run bookkeeping; audio and
		// scene setup are applied on every change.
		if (previous == AreaMode.Mine && current == AreaMode.Surface)
		{
			this.FinishMineRun();
		}
		else if (previous == AreaMode.Surface && current == AreaMode.Mine)
		{
			this.BeginMineRun();
		}

		this.ApplyAreaAudio(current);
		this.ApplyAreaMode(current);
	}

	private void BeginMineRun()
	{
		// Without a player the run never becomes active, so Update tracks nothing and
		// FinishMineRun only hides the depth readout.
		Transform player = this.GetPlayerTransform();
		if (player == null)
		{
			Debug.LogError("[Mine Run] Player transform is missing.", this);
			return;
		}

		this.mineRunActive = true;
		this.mineEntranceY = player.position.y;
		this.currentDepth = 0;
		this.deepestRunDepth = 0;
		this.CaptureInventoryAtRunStart();
		HUD.I.ShowDepth();
		HUD.I.SetDepth(0);
	}

	private void UpdateMineDepth()
	{
		Transform player = this.GetPlayerTransform();
		if (player == null) return;

		// Example: entrance y 10, player y 6.5, metersPerWorldUnit 1 gives floor(3.5) = 3;
		// standing above the entrance gives a negative value clamped to 0.
		int depth = Mathf.Max(
			0,
			Mathf.FloorToInt((this.mineEntranceY - player.position.y) * this.metersPerWorldUnit));
		// The deepest depth is updated every frame, while the HUD is refreshed only when the
		// whole-number depth changes.
		this.deepestRunDepth = Mathf.Max(this.deepestRunDepth, depth);
		if (depth == this.currentDepth) return;

		this.currentDepth = depth;
		HUD.I.SetDepth(this.currentDepth);
	}

	private void FinishMineRun()
	{
		if (this.suppressMineRunSummary)
		{
			this.suppressMineRunSummary = false;
			this.mineRunActive = false;
			this.inventoryAtRunStart.Clear();
			HUD.I.HideDepth();
			return;
		}

		if (!this.mineRunActive)
		{
			HUD.I.HideDepth();
			return;
		}

		// A final sample so the deepest depth includes the player's last position.
		this.UpdateMineDepth();
		this.mineRunActive = false;
		Dictionary<Item, int> resources = this.GetCollectedResources();
		int previousBest = PlayerPrefs.GetInt(MaxDepthPlayerPrefsKey, 0);
		// Example: stored best 12 and run 15 writes 15 and flags a record; run 8 shows best 12 and
		// writes nothing.
		bool isNewRecord = this.deepestRunDepth > previousBest;
		int bestDepth = Mathf.Max(previousBest, this.deepestRunDepth);
		if (isNewRecord)
		{
			PlayerPrefs.SetInt(MaxDepthPlayerPrefsKey, bestDepth);
			PlayerPrefs.Save();
		}

		HUD.I.HideDepth();
		HUD.I.ShowMineRunSummary(resources, this.deepestRunDepth, bestDepth, isNewRecord);
	}

	private void CaptureInventoryAtRunStart()
	{
		this.inventoryAtRunStart.Clear();
		foreach (Inventory.Stack stack in Inventory.I.Stacks)
		{
			if (stack.item == null || stack.amount <= 0) continue;
			// A missing item leaves amount at 0, so several stacks of one item add up.
			this.inventoryAtRunStart.TryGetValue(stack.item, out int amount);
			this.inventoryAtRunStart[stack.item] = amount + stack.amount;
		}
	}

	private Dictionary<Item, int> GetCollectedResources()
	{
		Dictionary<Item, int> current = new();
		foreach (Inventory.Stack stack in Inventory.I.Stacks)
		{
			if (stack.item == null || stack.amount <= 0) continue;
			current.TryGetValue(stack.item, out int amount);
			current[stack.item] = amount + stack.amount;
		}

		// Вычитаем то, что уже было в инвентаре до начала забега.
		foreach (KeyValuePair<Item, int> previous in this.inventoryAtRunStart)
		{
			// Example: 5 ore at start and 12 now gives 7; 5 at start and 3 now removes the entry;
			// items gained during the run keep their full count.
			if (!current.TryGetValue(previous.Key, out int amount)) continue;
			int collected = amount - previous.Value;
			if (collected > 0)
			{
				current[previous.Key] = collected;
			}
			else
			{
				current.Remove(previous.Key);
			}
		}

		return current;
	}

	private Transform GetPlayerTransform()
	{
		// buildingPlayer takes precedence over the CharacterMain singleton.
		if (this.buildingPlayer != null) return this.buildingPlayer.transform;
		return Singleton<CharacterMain>.I != null
			? Singleton<CharacterMain>.I.transform
			: null;
	}

	private void ApplyAreaMode(AreaMode mode)
	{
		switch (mode)
		{
			case AreaMode.Mine:
				this.mineCamera.Prioritize();
				Inventory.I.OpenInventory();
				this.buildingPlayer.RefreshHUD();
				HUD.I.ShowMineRescue();
				foreach (GameObject o in this.forgeObjects) o.SetActive(false);
				foreach (GameObject o in this.mineObjects) o.SetActive(true);
				break;
			case AreaMode.Surface:
				this.surfaceCamera.Prioritize();
				Inventory.I.CloseInventory();
				HUD.I.HidePlayerBuilding();
				HUD.I.HideMineRescue();
				foreach (GameObject o in this.mineObjects) o.SetActive(false);
				foreach (GameObject o in this.forgeObjects) o.SetActive(true);
				break;
		}
	}

	private void ApplyAreaAudio(AreaMode mode)
	{
		SoundManager sounds = Singleton<SoundManager>.I;
		if (sounds == null) return;

		// Every mode other than Mine uses the forge tracks.
		SoundID music = mode == AreaMode.Mine
			? SoundID.MusicMine
			: SoundID.MusicForge;
		SoundID ambience = mode == AreaMode.Mine
			? SoundID.AmbienceMine
			: SoundID.AmbienceForge;

		sounds.PlayMusic(music, this.audioFadeDuration, true);
		sounds.PlayAmbience(ambience, this.audioFadeDuration, true);
	}

    /// <summary>
    /// Prioritizes the camera with an instant cut instead of the brain's configured blend, through
    /// a coroutine on this component.
    /// </summary>
    private void CutTo(CinemachineCamera camera)
    {
        this.StartCoroutine(this.CutToRoutine(camera));
    }

    private System.Collections.IEnumerator CutToRoutine(CinemachineCamera camera)
    {
        CinemachineBlendDefinition previousBlend = this.brain.DefaultBlend;
        this.brain.DefaultBlend = new CinemachineBlendDefinition(
            CinemachineBlendDefinition.Styles.Cut, 0f);
        camera.Prioritize();

        yield return new WaitForEndOfFrame();
        this.brain.DefaultBlend = previousBlend;
    }

    private void OnDestroy()
    {
        // Area is null if Awake did not run; unsubscribing stops the state machine from calling
        // back into a destroyed controller.
        if (this.Area != null)
        {
            this.Area.Changed -= this.OnAreaChanged;
        }
    }
}
