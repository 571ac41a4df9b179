/*
 * Runs grid-based building placement and keeps a map of occupied cells, filled at Start from scene
 * buildings under buildingsRoot and later by buildings placed at runtime. BeginPlacement enters
 * placement mode and blocks player input. Each Update then moves a cursor cell from navigation
 * input, redraws a green or red preview and handles cancel, remove and confirm. A placement is
 * valid when its cells hold no ground tile, building tile or occupancy entry, and, if required,
 * has ground under its bottom row. Confirming or cancelling clears the preview and puts back the
 * input block state captured at the start.
 */
using System.Collections.Generic;
using Core.Infrastructure.Foundation;
using GamePlay;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using UnityEngine.Tilemaps;

public class BuildingSystem : Singleton<BuildingSystem>
{
    [Header("Grid")]
    [SerializeField] private Grid grid;

    [Header("Tilemaps")]
    [SerializeField] private Tilemap groundTilemap;
    [SerializeField] private Tilemap buildingTilemap;
    /// <summary>
    /// Shows previews for tile buildings; prefab previews copy this tilemap renderer's sorting
    /// layer and order so both kinds draw at the same depth.
    /// </summary>
    [SerializeField] private Tilemap previewTilemap;

    [Header("Building")]
    [SerializeField] private Building selectedBuilding;

    [Header("Prefabs")]
    [SerializeField] private Transform buildingsRoot;

    /// <summary>
    /// Disabled copy of the selected prefab used as its preview, rebuilt only when the selected
    /// building differs from _previewBuilding.
    /// </summary>
    private GameObject _prefabPreview;
    private Building _previewBuilding;
    private SpriteRenderer[] _prefabPreviewRenderers;

    [FormerlySerializedAs("modeMouseBuilding")]
    [SerializeField] private bool placementMode;

    [Header("Placement Controls")]
    [SerializeField, Min(0f)] private float moveRepeatDelay = 0.35f;
    [SerializeField, Min(0.01f)] private float moveRepeatInterval = 0.08f;

    /// <summary>
    /// Maps each occupied cell to the building covering it, and a multi-cell building shares one
    /// PlacedBuilding across all its cells; scene buildings are stored with a null Building, which
    /// TryRemoveCell refuses to remove.
    /// </summary>
    private readonly Dictionary<Vector3Int, PlacedBuilding> _occupied = new();
    /// <summary>
    /// Frame on which BeginPlacement ran, or -1 when not placing; Update does nothing further on
    /// that frame, so input from that frame is not handled as cancel, move or confirm.
    /// </summary>
    private int _placementStartedFrame = -1;
    private Vector3Int _placementCell;
    private Vector3Int _heldMoveDirection;
    private float _nextMoveTime;
    /// <summary>
    /// Controller blocked when placement began, plus the block state it had before, so
    /// RestorePlayerInput returns it to that earlier state instead of always unblocking it.
    /// </summary>
    private PlayerInputController _blockedPlayerInput;
    private bool _playerInputWasBlocked;

    public bool IsPlacementMode => placementMode;

    public bool HasPlacedBuilding(Building building)
    {
        return GetPlacedBuildingInstance(building) != null;
    }

    /// <summary>
    /// Scans every occupancy entry, so a multi-cell building is met once per cell and the first
    /// match wins; scene buildings never match a non-null building because their Building is null.
    /// </summary>
    public GameObject GetPlacedBuildingInstance(Building building)
    {
        if (building == null)
        {
            return null;
        }

        foreach (PlacedBuilding placedBuilding in _occupied.Values)
        {
            if (placedBuilding.Building == building && placedBuilding.Instance != null)
            {
                return placedBuilding.Instance;
            }
        }

        return null;
    }

    public void SetSelectedBuilding(Building building)
    {
        selectedBuilding = building;
    }

    /// <summary>
    /// The preview is drawn here right away because Update returns early on the frame placement
    /// starts.
    /// </summary>
    public void BeginPlacement(Building building, Vector3 startWorldPosition)
    {
        if (building == null)
        {
            return;
        }

        selectedBuilding = building;
        _placementCell = grid.WorldToCell(startWorldPosition);
        _placementStartedFrame = Time.frameCount;
        placementMode = true;
        ResetMoveRepeat();
        CaptureAndBlockPlayerInput();
        UpdatePreview(GetBuildingOrigin(_placementCell, selectedBuilding));
    }

    protected override void Awake()
    {
        base.Awake();
    }

    private void Start()
    {
        RegisterSceneBuildings();
    }

    /// <summary>
    /// Only direct children of buildingsRoot with a Collider2D somewhere in their hierarchy are
    /// registered; children without one stay out of the occupancy map.
    /// </summary>
    private void RegisterSceneBuildings()
    {
        foreach (Transform child in buildingsRoot)
        {
            Collider2D buildingCollider = child.GetComponentInChildren<Collider2D>();
            if (buildingCollider == null)
            {
                continue;
            }

            RegisterSceneBuilding(child.gameObject, buildingCollider);
        }
    }

    private void RegisterSceneBuilding(GameObject instance, Collider2D collider)
    {
        Vector3 minWorld = collider.bounds.min;
        // Pulling the max corner in slightly stops a collider that ends exactly on a cell border
        // from claiming the next cell; bounds from 0 to 2 with unit cells cover cells 0 and 1, not
        // 2.
        Vector3 maxWorld = collider.bounds.max - new Vector3(0.001f, 0.001f);
        Vector3Int minCell = grid.WorldToCell(minWorld);
        Vector3Int maxCell = grid.WorldToCell(maxWorld);
        // The null Building marks a scene building, which TryRemoveCell will not remove.
        PlacedBuilding placedBuilding = new(null, minCell, instance);

        for (int y = minCell.y; y <= maxCell.y; y++)
        {
            for (int x = minCell.x; x <= maxCell.x; x++)
            {
                Vector3Int cell = new(x, y);
                _occupied[cell] = placedBuilding;
            }
        }
    }

    private void Update()
    {
        if (!placementMode)
        {
            return;
        }

        Vector3Int origin = GetBuildingOrigin(_placementCell, selectedBuilding);

        if (Time.frameCount == _placementStartedFrame)
        {
            return;
        }

        if (InputS.WasCancelPressed())
        {
            CancelPlacement();
            return;
        }

        // The origin is recomputed after a move so the removal redraw and the confirm below use
        // the new cursor position.
        if (UpdatePlacementMovement())
        {
            origin = GetBuildingOrigin(_placementCell, selectedBuilding);
            UpdatePreview(origin);
        }

        // Removal targets the cursor cell itself, not the origin; the preview is redrawn because
        // freeing cells can change whether the building fits.
        if (InputS.WasRemoveBuildingPressed() && TryRemoveCell(_placementCell))
        {
            UpdatePreview(origin);
        }

        // A failed placement leaves placement mode active, so the player can move the cursor and
        // confirm again.
        if (InputS.ConsumeConfirmPressed())
        {
            TryPlaceSelectedBuilding(origin);
        }
    }

    /// <summary>
    /// Clears the preview and repeat state but leaves placementMode and the input block as they
    /// are; the block is restored only in FinishPlacement or OnDestroy.
    /// </summary>
    private void OnDisable()
    {
        DestroyPrefabPreview();
        if (previewTilemap != null)
        {
            previewTilemap.ClearAllTiles();
        }
        ResetMoveRepeat();
    }

    protected override void OnDestroy()
    {
        RestorePlayerInput();
        base.OnDestroy();
    }

    /// <summary>
    /// Returns true when the cursor moved this frame. A fresh press always steps once and starts
    /// the delay; a held direction that differs from the last one steps at once; an unchanged held
    /// direction steps only after _nextMoveTime, then every moveRepeatInterval. Releasing every
    /// direction resets the repeat.
    /// </summary>
    private bool UpdatePlacementMovement()
    {
        Vector3Int navigationDirection = ToPlacementDirection(InputS.GetPressedNavigationDirection());
        if (navigationDirection != Vector3Int.zero)
        {
            MovePlacementCell(navigationDirection);
            _heldMoveDirection = navigationDirection;
            // Unscaled time keeps the repeat running when Time.timeScale is zero or changed.
            _nextMoveTime = Time.unscaledTime + moveRepeatDelay;
            return true;
        }

        Vector3Int heldDirection = ToPlacementDirection(InputS.GetHeldNavigationDirection());
        if (heldDirection == Vector3Int.zero)
        {
            ResetMoveRepeat();
            return false;
        }

        if (heldDirection != _heldMoveDirection)
        {
            MovePlacementCell(heldDirection);
            _heldMoveDirection = heldDirection;
            _nextMoveTime = Time.unscaledTime + moveRepeatDelay;
            return true;
        }

        if (Time.unscaledTime < _nextMoveTime)
        {
            return false;
        }

        MovePlacementCell(heldDirection);
        _nextMoveTime = Time.unscaledTime + moveRepeatInterval;
        return true;
    }

    private static Vector3Int ToPlacementDirection(Vector2Int direction)
    {
        return new Vector3Int(direction.x, direction.y, 0);
    }

    private void MovePlacementCell(Vector3Int direction)
    {
        _placementCell += direction;
    }

    private void ResetMoveRepeat()
    {
        _heldMoveDirection = Vector3Int.zero;
        _nextMoveTime = 0f;
    }

    /// <summary>
    /// The building is copied before FinishPlacement sets selectedBuilding to null, so Spend
    /// receives the building that was placed.
    /// </summary>
    private void TryPlaceSelectedBuilding(Vector3Int origin)
    {
        if (!TryBuild(origin, selectedBuilding))
        {
            return;
        }

        Building placedBuilding = selectedBuilding;
        FinishPlacement();
        BuildingMenu.I?.Spend(placedBuilding);
    }

    private void CancelPlacement()
    {
        FinishPlacement();
        BuildingMenu.I?.Open();
    }

    private void FinishPlacement()
    {
        placementMode = false;
        selectedBuilding = null;
        _placementStartedFrame = -1;
        DestroyPrefabPreview();
        previewTilemap.ClearAllTiles();
        ResetMoveRepeat();
        RestorePlayerInput();
    }

    /// <summary>
    /// Returns early when a controller is already held, so a second BeginPlacement keeps the first
    /// captured state rather than recording the already-blocked one.
    /// </summary>
    private void CaptureAndBlockPlayerInput()
    {
        if (_blockedPlayerInput != null)
        {
            return;
        }

        _blockedPlayerInput = PlayerInputController.I;
        if (_blockedPlayerInput == null)
        {
            return;
        }

        _playerInputWasBlocked = _blockedPlayerInput.IsInputBlocked;
        _blockedPlayerInput.SetBlockInput(true, true);
    }

    private void RestorePlayerInput()
    {
        if (_blockedPlayerInput == null)
        {
            return;
        }

        _blockedPlayerInput.SetBlockInput(_playerInputWasBlocked, true);
        _blockedPlayerInput = null;
    }

    /// <summary>
    /// Shifts left by half the width with integer division while the cursor stays on the bottom
    /// row; a width of 3 at cell x=10 gives origin x=9, covering 9 to 11, and a width of 4 covers 8
    /// to 11.
    /// </summary>
    private Vector3Int GetBuildingOrigin(Vector3Int centerCell, Building building)
    {
        if (building == null)
        {
            return centerCell;
        }

        Vector2Int size = GetBuildingSize(building);
        return new Vector3Int(centerCell.x - size.x / 2, centerCell.y, centerCell.z);
    }

    /// <summary>
    /// Every cell the building occupies must be free of ground tiles, building tiles and occupancy
    /// entries; a prefab counts every cell of its size rectangle, a tile building only the cells
    /// that have a tile.
    /// </summary>
    private bool CanBuild(Vector3Int origin, Building building)
    {
        if (building == null)
        {
            return false;
        }

        Vector2Int size = GetBuildingSize(building);

        for (int y = 0; y < size.y; y++)
        {
            for (int x = 0; x < size.x; x++)
            {
                if (!OccupiesCell(building, x, y))
                {
                    continue;
                }

                Vector3Int buildingCell = origin + new Vector3Int(x, y);
                if (groundTilemap.HasTile(buildingCell))
                {
                    return false;
                }

                if (buildingTilemap.HasTile(buildingCell))
                {
                    return false;
                }

                if (_occupied.ContainsKey(buildingCell))
                {
                    return false;
                }
            }
        }

        // Only the occupied columns of the bottom row need a ground tile directly below them.
        if (building.RequiresFloor)
        {
            for (int x = 0; x < size.x; x++)
            {
                if (!OccupiesCell(building, x, 0))
                {
                    continue;
                }

                Vector3Int floorCell = origin + new Vector3Int(x, -1);
                if (!groundTilemap.HasTile(floorCell))
                {
                    return false;
                }
            }
        }

        return true;
    }

    private bool TryBuild(Vector3Int origin, Building building)
    {
        if (!CanBuild(origin, building))
        {
            return false;
        }

        Build(origin, building);
        return true;
    }

    /// <summary>
    /// Takes a world position and centres the building the same way placement mode does, but
    /// neither checks placementMode nor spends anything.
    /// </summary>
    public bool TryBuild(Vector3 worldPosition, Building building)
    {
        Vector3Int cell = grid.WorldToCell(worldPosition);
        Vector3Int origin = GetBuildingOrigin(cell, building);
        if (!CanBuild(origin, building))
        {
            return false;
        }

        Build(origin, building);
        return true;
    }

    private void Build(Vector3Int origin, Building building)
    {
        GameObject instance = null;

        if (building.HasPrefab)
        {
            instance = BuildPrefab(origin, building);
        }
        else
        {
            BuildTiles(origin, building);
        }

        // Tile buildings store a null Instance, so RemoveBuilding clears their tiles instead of
        // destroying an object.
        PlacedBuilding placedBuilding = new(building, origin, instance);
        RegisterCells(placedBuilding);
    }

    private void BuildTiles(Vector3Int origin, Building building)
    {
        Vector2Int size = GetBuildingSize(building);

        for (int y = 0; y < size.y; y++)
        {
            for (int x = 0; x < size.x; x++)
            {
                TileBase tile = building.GetTile(x, y);
                if (tile == null)
                {
                    continue;
                }

                Vector3Int cell = origin + new Vector3Int(x, y);
                buildingTilemap.SetTile(cell, tile);
            }
        }
    }

    private GameObject BuildPrefab(Vector3Int origin, Building building)
    {
        Vector3 position = GetBuildingPosition(origin, building);
        return Instantiate(building.Prefab, position, Quaternion.identity, buildingsRoot);
    }

    /// <summary>
    /// Tile buildings use their declared Size; prefabs round their collider's scaled size up to
    /// whole cells, with a minimum of 1, so a 2.5 by 0.4 collider on unit cells gives 3 by 1.
    /// </summary>
    private Vector2Int GetBuildingSize(Building building)
    {
        if (!building.HasPrefab)
        {
            return building.Size;
        }

        Bounds bounds = GetPrefabBoundsCollider(building);
        return new Vector2Int(
            Mathf.Max(1, Mathf.CeilToInt(bounds.size.x / grid.cellSize.x)),
            Mathf.Max(1, Mathf.CeilToInt(bounds.size.y / grid.cellSize.y))
        );
    }

    /// <summary>
    /// Reads the first BoxCollider2D in the prefab, in prefab-local space with its lossy scale
    /// applied; without one it falls back to a unit box.
    /// </summary>
    private Bounds GetPrefabBoundsCollider(Building building)
    {
        BoxCollider2D collider = building.Prefab.GetComponentInChildren<BoxCollider2D>();
        if (collider == null)
        {
            return new Bounds(Vector3.zero, Vector3.one);
        }

        Vector3 localCenter = building.Prefab.transform.InverseTransformPoint(
            collider.transform.TransformPoint(collider.offset));
        Vector3 scaledSize = Vector3.Scale(collider.size, collider.transform.lossyScale);
        return new Bounds(localCenter, scaledSize);
    }

    /// <summary>
    /// Moves the four sprite corners through the sprite's transform and back into the prefab's
    /// local space, then encloses them, so child offsets and rotation are included.
    /// </summary>
    private Bounds GetPrefabBounds(Building building)
    {
        SpriteRenderer sprite = building.Prefab.GetComponentInChildren<SpriteRenderer>();
        if (sprite == null || sprite.sprite == null)
        {
            return new Bounds(Vector3.zero, Vector3.one);
        }

        Bounds localSpriteBounds = sprite.sprite.bounds;
        Vector3 min = localSpriteBounds.min;
        Vector3 max = localSpriteBounds.max;

        Transform prefabTransform = building.Prefab.transform;
        Vector3 bottomLeft = prefabTransform.InverseTransformPoint(
            sprite.transform.TransformPoint(new Vector3(min.x, min.y)));
        Vector3 bottomRight = prefabTransform.InverseTransformPoint(
            sprite.transform.TransformPoint(new Vector3(max.x, min.y)));
        Vector3 topLeft = prefabTransform.InverseTransformPoint(
            sprite.transform.TransformPoint(new Vector3(min.x, max.y)));
        Vector3 topRight = prefabTransform.InverseTransformPoint(
            sprite.transform.TransformPoint(new Vector3(max.x, max.y)));

        Bounds localBounds = new(bottomLeft, Vector3.zero);
        localBounds.Encapsulate(bottomRight);
        localBounds.Encapsulate(topLeft);
        localBounds.Encapsulate(topRight);
        return localBounds;
    }

    /// <summary>
    /// Centres the sprite horizontally on the footprint rectangle. Center alignment also centres it
    /// vertically, and any other alignment puts the sprite's bottom on the origin cell's bottom
    /// edge: a footprint from (0,0) to (3,2) has centre (1.5,1), and a sprite spanning local y -0.5
    /// to 1.5 gets y = 0 - (-0.5) = 0.5.
    /// </summary>
    private Vector3 GetBuildingPosition(Vector3Int origin, Building building)
    {
        Vector2Int size = GetBuildingSize(building);
        Bounds bounds = GetPrefabBounds(building);
        Vector3 originWorldPosition = grid.CellToWorld(origin);
        Vector3 oppositeCornerWorldPosition = grid.CellToWorld(origin + new Vector3Int(size.x, size.y));
        Vector3 center = (originWorldPosition + oppositeCornerWorldPosition) * 0.5f;

        if (building.Alignment == BuildingAlignment.Center)
        {
            return new Vector3(
                center.x - bounds.center.x,
                center.y - bounds.center.y,
                originWorldPosition.z
            );
        }

        return new Vector3(
            center.x - bounds.center.x,
            originWorldPosition.y - bounds.min.y,
            originWorldPosition.z
        );
    }

    /// <summary>
    /// Prefabs fill their whole rectangle, while tile buildings occupy only cells that have a tile,
    /// so their shapes can have gaps.
    /// </summary>
    private bool OccupiesCell(Building building, int x, int y)
    {
        if (building.HasPrefab)
        {
            return true;
        }

        return building.GetTile(x, y) != null;
    }

    private void RegisterCells(PlacedBuilding placedBuilding)
    {
        Building building = placedBuilding.Building;
        Vector3Int origin = placedBuilding.Origin;
        Vector2Int size = GetBuildingSize(building);

        for (int y = 0; y < size.y; y++)
        {
            for (int x = 0; x < size.x; x++)
            {
                if (!OccupiesCell(building, x, y))
                {
                    continue;
                }

                Vector3Int cell = origin + new Vector3Int(x, y);
                _occupied[cell] = placedBuilding;
            }
        }
    }

    /// <summary>
    /// Removes whatever covers the cell; a building tile with no occupancy entry is cleared as a
    /// single tile.
    /// </summary>
    public bool TryRemove(Vector3 worldPosition)
    {
        Vector3Int cell = grid.WorldToCell(worldPosition);
        return TryRemoveCell(cell);
    }

    private bool TryRemoveCell(Vector3Int cell)
    {
        if (_occupied.TryGetValue(cell, out PlacedBuilding placedBuilding))
        {
            if (placedBuilding.Building == null)
            {
                return false;
            }

            RemoveBuilding(placedBuilding);
            return true;
        }

        if (buildingTilemap.HasTile(cell))
        {
            buildingTilemap.SetTile(cell, null);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Walks the same size and occupied-cell rules as RegisterCells, so the keys added when
    /// building are the ones removed here.
    /// </summary>
    private void RemoveBuilding(PlacedBuilding placedBuilding)
    {
        Building building = placedBuilding.Building;
        Vector3Int origin = placedBuilding.Origin;
        Vector2Int size = GetBuildingSize(building);

        for (int y = 0; y < size.y; y++)
        {
            for (int x = 0; x < size.x; x++)
            {
                if (!OccupiesCell(building, x, y))
                {
                    continue;
                }

                Vector3Int cell = origin + new Vector3Int(x, y);
                _occupied.Remove(cell);
                if (!building.HasPrefab)
                {
                    buildingTilemap.SetTile(cell, null);
                }
            }
        }

        if (placedBuilding.Instance != null)
        {
            Destroy(placedBuilding.Instance);
        }
    }

    /// <summary>
    /// The preview tilemap is always cleared first so tiles from the old position disappear; a
    /// prefab preview is moved rather than rebuilt.
    /// </summary>
    private void UpdatePreview(Vector3Int origin)
    {
        previewTilemap.ClearAllTiles();

        if (selectedBuilding == null)
        {
            DestroyPrefabPreview();
            return;
        }

        bool canBuild = CanBuild(origin, selectedBuilding);

        if (selectedBuilding.HasPrefab)
        {
            UpdatePrefabPreview(origin, selectedBuilding, canBuild);
            return;
        }

        DestroyPrefabPreview();
        UpdateTilePreview(origin, selectedBuilding, canBuild);
    }

    private void UpdateTilePreview(Vector3Int origin, Building building, bool canBuild)
    {
        // Half-transparent green when placeable and red otherwise; the prefab preview uses the
        // same colours at 0.6 alpha.
        previewTilemap.color = canBuild
            ? new Color(0.5f, 1f, 0.5f, 0.5f)
            : new Color(1f, 0.5f, 0.5f, 0.5f);

        Vector2Int size = GetBuildingSize(building);

        for (int y = 0; y < size.y; y++)
        {
            for (int x = 0; x < size.x; x++)
            {
                TileBase tile = building.GetTile(x, y);
                if (tile == null)
                {
                    continue;
                }

                Vector3Int cell = origin + new Vector3Int(x, y);
                previewTilemap.SetTile(cell, tile);
            }
        }
    }

    private void UpdatePrefabPreview(Vector3Int origin, Building building, bool canBuild)
    {
        // The copy is rebuilt only when missing or when the building changed; otherwise it is just
        // moved and recoloured.
        if (_prefabPreview == null || _previewBuilding != building)
        {
            CreatePrefabPreview(building);
        }

        _prefabPreview.transform.position = GetBuildingPosition(origin, building);

        Color color = canBuild
            ? new Color(0.5f, 1f, 0.5f, 0.6f)
            : new Color(1f, 0.5f, 0.5f, 0.6f);

        foreach (SpriteRenderer renderer in _prefabPreviewRenderers)
        {
            renderer.color = color;
        }
    }

    /// <summary>
    /// The copy's colliders, rigidbodies and MonoBehaviours are turned off so the preview neither
    /// collides nor runs game logic; a SortingGroup gives it the preview tilemap's sorting layer
    /// and order.
    /// </summary>
    private void CreatePrefabPreview(Building building)
    {
        DestroyPrefabPreview();

        _prefabPreview = Instantiate(building.Prefab, buildingsRoot);
        _previewBuilding = building;
        _prefabPreviewRenderers = _prefabPreview.GetComponentsInChildren<SpriteRenderer>();

        TilemapRenderer previewRenderer = previewTilemap.GetComponent<TilemapRenderer>();
        if (previewRenderer != null)
        {
            SortingGroup previewSorting = _prefabPreview.AddComponent<SortingGroup>();
            previewSorting.sortingLayerID = previewRenderer.sortingLayerID;
            previewSorting.sortingOrder = previewRenderer.sortingOrder;
        }

        foreach (Collider2D collider in _prefabPreview.GetComponentsInChildren<Collider2D>())
        {
            collider.enabled = false;
        }

        foreach (Rigidbody2D body in _prefabPreview.GetComponentsInChildren<Rigidbody2D>())
        {
            body.simulated = false;
        }

        foreach (MonoBehaviour behaviour in _prefabPreview.GetComponentsInChildren<MonoBehaviour>())
        {
            behaviour.enabled = false;
        }
    }

    /// <summary>
    /// Can be called when there is no preview, in which case it only clears the renderer array.
    /// </summary>
    private void DestroyPrefabPreview()
    {
        if (_prefabPreview == null)
        {
            _prefabPreviewRenderers = null;
            return;
        }

        Destroy(_prefabPreview);
        _prefabPreview = null;
        _previewBuilding = null;
        _prefabPreviewRenderers = null;
    }

    /// <summary>
    /// One building in the occupancy map: its definition (null for scene buildings), its
    /// bottom-left origin cell and its spawned object (null for tile buildings).
    /// </summary>
    private sealed class PlacedBuilding
    {
        public Building Building { get; }
        public Vector3Int Origin { get; }
        public GameObject Instance { get; }

        public PlacedBuilding(Building building, Vector3Int origin, GameObject instance)
        {
            Building = building;
            Origin = origin;
            Instance = instance;
        }
    }
}
