/*
 * Builds and drives the cover shown on an expansion plot: a Grass and a Trees layer, each made of
 * four quadrant entities under the plot's display object. HideOuterLayer picks which quadrants are
 * visible and sets the PartialExpansion grid code on their cells, based on which sides or corners
 * Util reports open. Select and Unselect pulse the layers and add or remove a Blinker2 component,
 * and IsBlocked reports whether the plot has nowhere to expand. The nested layer type enumerates
 * its quadrants and lists those facing open ground.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Holoville.HOTween;
using UnityEngine;
using Random = UnityEngine.Random;

[System.Serializable]
public class ExpansionDisplayHelper
{
    /// <summary>
    /// Plot entity; quadrant positions are resolved relative to its isobody.
    /// </summary>
    private EntityController ec;

    public List<ExpansionDisplayLayer> layers;

    #region construction

    /// <summary>
    /// For each layer, every quadrant gets a random asset from the collection of the same name,
    /// shown on a new expansion_quadrant entity with a 3 by 3 box and parented under the layer
    /// object.
    /// </summary>
    public ExpansionDisplayHelper(EntityController entityController)
    {
        ec = entityController;
        layers = new List<ExpansionDisplayLayer>();

        string[] names = {"Grass", "Trees"};

        foreach (string curName in names)
        {
            string c = curName;
            var collectionParent = new GameObject(c);
            collectionParent.Parent(ec.display.display);
            var layer = new ExpansionDisplayLayer(ec, curName);
            foreach (var quadrant in layer)
            {
                quadrant.Asset = layer.GetRandomAssetConfigFromCollection(c);
                EntityController quadrantObj = GameObjectFactory.CreateEntityByConfig(TagEnum.expansion_quadrant, new PlayerModel());
                GameObject expansionAsset = GameObjectFactory.createSpriteByConfig(quadrant.Asset.assetName);
                expansionAsset.SetActive(true);
                expansionAsset.Parent(quadrantObj.display.display);
                quadrantObj.isobody.box = ExpansionDisplayLayer.ExpansionDisplayQuadrant.Dimensions;

                quadrantObj.gameObject.Parent(collectionParent);
                quadrant.GameObject = quadrantObj.gameObject;
            }

            layer.GameObject = collectionParent;
            layers.Add(layer);
            // Grass is pushed further along the forward axis than trees, 680 against 600, so the
            // layers sit at different depths.
            if (curName == "Grass")
            {
                collectionParent.transform.Translate(Vector3.forward * 680);
            }
            else if (curName == "Trees")
            {
                collectionParent.transform.Translate(Vector3.forward * 600);
            }
        }
    }

    #endregion

    /// <summary>
    /// Reapplies HideOuterLayer so visibility and grid codes match the world on wake-up.
    /// </summary>
    public void OnNewWorldWakeup()
    {
        ec.gameObject.SetActive(true);
        HideOuterLayer();
    }

    /// <summary>
    /// Returns true when every quadrant is active; at the first inactive quadrant, returns true
    /// only if Util reports no open side.
    /// </summary>
    public bool IsBlocked()
    {
        foreach (ExpansionDisplayLayer layer in layers)
        {
            foreach (ExpansionDisplayLayer.ExpansionDisplayQuadrant quadrant in layer)
            {
                if (!quadrant.GameObject.activeSelf)
                {
                    List<Util.ExpansionSide> openSides = Util.GetOpenExpansionSides(ec);
                    if (openSides.Count == 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }
        return (true);
    }

    /// <summary>
    /// Reads the layers through the entity, not the field. Each layer scales to 1.1 and back over
    /// two 0.1 s tweens, and Blinker2 is added only if absent, so repeated selects don't stack it.
    /// </summary>
    public void Select()
    {
        List<ExpansionDisplayLayer> layers = ec.GetExpansionDisplayLayers();
        foreach (ExpansionDisplayLayer layer in layers)
        {
            //Tweening
            Transform t = layer.GameObject.transform;
            Sequence mySequence = new Sequence ();
            Tweener big = HOTween.To (t, 0.1f, new TweenParms ().Prop ("localScale",new Vector3(1.1f,1.1f,1f)));
            Tweener small = HOTween.To (t, 0.1f, new TweenParms ().Prop ("localScale", new Vector3(1f,1f,1f)));
            mySequence.Append (big);
            mySequence.Append (small);
            mySequence.Play ();

            if (t.gameObject.GetComponent<Blinker2>() == null)
            {
                t.gameObject.AddComponent<Blinker2>();
            }
        }
    }

    /// <summary>
    /// No scale reset is needed, since Select's sequence ends at 1.
    /// </summary>
    public void Unselect()
    {
        List<ExpansionDisplayLayer> layers = ec.GetExpansionDisplayLayers();
        foreach (ExpansionDisplayLayer layer in layers)
        {
            GameObject go = layer.GameObject;

            Blinker2 temp;
            if ((temp = go.GetComponent<Blinker2>()) != null)
            {
                UnityEngine.Object.Destroy(temp);
            }
        }
    }
    /// <summary>
    /// Trees first cover all quadrants with the PartialExpansion code cleared, then each partial
    /// tree quadrant is hidden and the code is set. Grass shows only in the partial quadrants and
    /// is hidden entirely when there are none. Returns early without a Trees layer.
    /// </summary>
    public void HideOuterLayer()
    {
        ExpansionDisplayLayer trees = null;
        ExpansionDisplayLayer grass = null;

        foreach (ExpansionDisplayLayer layer in layers)
        {
            switch (layer.name)
            {
                case "Trees":
                    trees = layer;
                    break;
                case "Grass":
                    grass = layer;
                    break;
            }
        }

        if (trees == null)
        {
            return;
        }
        foreach (var quadrant in trees)
        {
            var isoBody = quadrant.GameObject.GetComponent<IsoBody>();
            Main.GetInstance().GetWorld().SetCodesInArea(ResolveQuadrantPosition(quadrant)
                , isoBody.box, World.GridCode.PartialExpansion, false);
            quadrant.GameObject.gameObject.SetActive(true);

        }
        // there might not be partial quadrants
        var hasPartialQuadrants = false;
        // Recomputed on each enumeration, and it may yield a quadrant twice when two adjacent
        // sides are open, repeating the same calls for it.
        foreach (var quadrant in trees.PartialQuadrants)
        {
            var isoBody = quadrant.GameObject.GetComponent<IsoBody>();
            Main.GetInstance().GetWorld().SetCodesInArea(ResolveQuadrantPosition(quadrant)
                , isoBody.box, World.GridCode.PartialExpansion, true);
            quadrant.GameObject.gameObject.SetActive(false);
            hasPartialQuadrants = true;
        }
        // keep the grass layer in check
        if (!hasPartialQuadrants && grass != null)
        {
            grass.GameObject.SetActive(false);
        }
        else if (hasPartialQuadrants && grass != null)
        {
            grass.GameObject.gameObject.SetActive(true);
            foreach (var quadrant in grass)
            {
                quadrant.GameObject.gameObject.SetActive(false);
            }
            foreach (var quadrant in grass.PartialQuadrants)
            {
                var isoBody = quadrant.GameObject.GetComponent<IsoBody>();
                Main.GetInstance().GetWorld().SetCodesInArea(ResolveQuadrantPosition(quadrant)
                    , isoBody.box, World.GridCode.PartialExpansion, true);
                quadrant.GameObject.gameObject.SetActive(true);

            }
        }
    }

    /// <summary>
    /// Adds the plot's x and y and keeps the quadrant's z; e.g. plot (10,4,0) and quadrant (3,-3,2)
    /// give (13,1,2).
    /// </summary>
    private Vector3 ResolveQuadrantPosition(ExpansionDisplayLayer.ExpansionDisplayQuadrant quadrant)
    {
        var relativePosition = quadrant.GameObject.GetComponent<IsoBody>().position;
        return new Vector3(ec.isobody.position.x + relativePosition.x
                            , ec.isobody.position.y + relativePosition.y
                            , relativePosition.z);
    }
    /// <summary>
    /// Sets each quadrant's x and y from its Quadrant value, keeping z.
    /// </summary>
    public void UpdatePosition()
    {
        foreach (ExpansionDisplayLayer layer in layers)
        {
            foreach (ExpansionDisplayLayer.ExpansionDisplayQuadrant quadrant in layer)
            {
                quadrant.GameObject.GetComponent<IsoBody>().position = new Vector3(quadrant.Quadrant.GetPosition().x, quadrant.Quadrant.GetPosition().y, quadrant.GameObject.GetComponent<IsoBody>().position.z);
            }
        }
    }

    [System.Serializable]
    public class ExpansionDisplayLayer : IEnumerable<ExpansionDisplayLayer.ExpansionDisplayQuadrant>
    {
        public EntityController ec;

        /// <summary>
        /// Four 3 by 3 quadrants in a 2 by 2 arrangement span these 6 by 6.
        /// </summary>
        public static Vector3 Dimensions = new Vector3(6, 6, 1);

        public ExpansionDisplayLayer(EntityController entityController, string name)
        {
            ec = entityController;
            this.name = name;
            // Numbered counter-clockwise from top right: One top right, Two top left, Three bottom
            // left, Four bottom right.
            TopLeft = new ExpansionDisplayQuadrant(Quadrant.Two);
            TopRight = new ExpansionDisplayQuadrant(Quadrant.One);
            BottomLeft = new ExpansionDisplayQuadrant(Quadrant.Three);
            BottomRight = new ExpansionDisplayQuadrant(Quadrant.Four);
        }

        public string name;

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public ExpansionDisplayQuadrant BottomLeft { get; set; }
        public ExpansionDisplayQuadrant BottomRight { get; set; }
        public ExpansionDisplayQuadrant TopLeft { get; set; }
        public ExpansionDisplayQuadrant TopRight { get; set; }

        public GameObject GameObject { get; set; }

        public IEnumerable<ExpansionDisplayQuadrant> PartialQuadrants
        {
            get
            {
                List<Util.ExpansionSide> openSides = Util.GetOpenExpansionSides(ec);
                // With no open side, the diagonal cells just beyond the plot are tested; e.g.
                // extents (3,3) test offsets (4,4), (4,-4), (-4,4) and (-4,-4), yielding TopLeft,
                // TopRight, BottomLeft and BottomRight when open.
                if (openSides.Count == 0)
                {
                    var isoBody = ec.isobody;
                    Vector3 position = Util.GetWorldCoordinatesOfEntity(ec);
                    Vector3 extents = isoBody.GetBounds().extents;

                    var offset = new Vector2(extents.x + 1, extents.y + 1);
                    if (Util.IsCoordinateOpen(position, offset))
                    {
                        yield return TopLeft;
                    }

                    offset = new Vector2(extents.x + 1, -extents.y - 1);
                    if (Util.IsCoordinateOpen(position, offset))
                    {
                        yield return TopRight;
                    }

                    offset = new Vector2(-extents.x - 1, extents.y + 1);
                    if (Util.IsCoordinateOpen(position, offset))
                    {
                        yield return BottomLeft;
                    }

                    offset = new Vector2(-extents.x - 1, -extents.y - 1);
                    if (Util.IsCoordinateOpen(position, offset))
                    {
                        yield return BottomRight;
                    }
                }
                else
                {
                    // Each open side yields the two quadrants along it, so Up and Left together
                    // yield TopLeft twice; an unknown side throws.
                    foreach (Util.ExpansionSide direction in openSides)
                    {
                        switch (direction)
                        {
                            case Util.ExpansionSide.Up:
                                yield return TopLeft;
                                yield return TopRight;
                                break;
                            case Util.ExpansionSide.Left:
                                yield return BottomLeft;
                                yield return TopLeft;
                                break;
                            case Util.ExpansionSide.Down:
                                yield return BottomLeft;
                                yield return BottomRight;
                                break;
                            case Util.ExpansionSide.Right:
                                yield return BottomRight;
                                yield return TopRight;
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                }
            }
        }

        public IEnumerator<ExpansionDisplayQuadrant> GetEnumerator()
        {
            yield return TopLeft;
            yield return TopRight;
            yield return BottomLeft;
            yield return BottomRight;
        }

        #region asset loading
        /// <summary>
        /// The integer Random.Range excludes its upper bound, so every config can be picked; an
        /// empty list makes the index 0 lookup throw.
        /// </summary>
        public DisplayAssetConfig GetRandomAssetConfigFromCollection(string collectionName)
        {
            List<DisplayAssetConfig> configs = ec.GetExpansionAssetConfigs(collectionName);
            DisplayAssetConfig tempConfig = configs[Random.Range(0, configs.Count)];
            return tempConfig;
        }

        #endregion

        public class ExpansionDisplayQuadrant
        {
            public ExpansionDisplayQuadrant(Quadrant quadrant)
            {
                Quadrant = quadrant;
            }

            /// <summary>
            /// Used as each quadrant entity's isobody box.
            /// </summary>
            public static Vector3 Dimensions = new Vector3(3, 3, 1);
            public DisplayAssetConfig Asset { get; set; }
            public Quadrant Quadrant { get; private set; }
            public GameObject GameObject { get; set; }
        }
    }
}
