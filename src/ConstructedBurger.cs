/*
 * Builds a burger's visible stack from a list of modular pieces and records follow-on ingredient
 * states for each piece. ConstructBurger runs once per instance: on the server it builds the stack
 * and then sends the same piece list to clients, which run ConstructBurger again through the RPC
 * handler. A matching recipe, if one exists, sets the stacking order; otherwise pieces are stacked
 * bottom, middle, top in height order. The server destroys a burger that has no tracked
 * ingredients by Start, and any burger after a delay.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class ConstructedBurgerMesh
{
    public JobBurgerRecipeData.BurgerIngredient ingredient;
    public Mesh mesh;
}

[DisallowMultipleComponent]
public class ConstructedBurger : DynamicObject
{
    //////////////////////////////////////////////////////////////////////////
    private List<JobBurgerRecipeData.BurgerIngredient> ingredients = new();
    /// <summary>
    /// Pieces from ConstructBurger whose ingredient shifted six entries on is still in range, read
    /// by callers through GetAdvanceMessage.
    /// </summary>
    private List<BurgerModularPieceMessage> advanceMessage = new();

    #region Methods

    protected override void Start()
    {
        // The ingredients list is filled only by CreateModularPieceAtOffset, so ConstructBurger
        // must run before Start or the server destroys this burger.
        base.Start();

        // Delete!
        if (networkObject != null && networkObject.IsServer() && ingredients.Count == 0)
        {
            networkObject.Destroy();
        }
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (networkObject.IsServer())
        {
            // Schedules a delayed destroy with a delay of 60f, so every burger is removed on the
            // server even if it is never used.
            networkObject.Destroy(60f);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // The returned id is what ConstructBurger uses in SendRPC to reach ClientConstructBurger.
        RPC_CONSTRUCT_BURGER = networkObject.RegisterRPC(ClientConstructBurger);
    }

    /// <summary>
    /// Create a burger... Build the burger from the given modular pieces, using a matching recipe's
    /// ingredient order if there is one, and send the pieces to the clients.
    /// </summary>
    /// <param name="modularMessage"></param>
    public void ConstructBurger(HawkMessageList<BurgerModularPieceMessage> modularMessage)
    {
        if (modularMessage == null || bCreated)
        {
            return;
        }
        // Setting the flag before building means the RPC that reaches a client which already built
        // the burger does nothing there.
        bCreated = true;

        // The list is sorted in place here, before it is serialized below, so clients receive the
        // pieces already in height order.
        ConstructBurger_Internal(modularMessage);

        if(networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CONSTRUCT_BURGER, true, RPCRecievers.ClientsOnly, modularMessage.SerializeNonAlloc());
        }

        // Valid ingredients only (without `None`), so the last one is ingredientCount - 1.
        int ingredientCount = System.Enum.GetValues(typeof(JobBurgerRecipeData.BurgerIngredient)).Length - 1;
        foreach (BurgerModularPieceMessage modularPiece in modularMessage)
        {
            // Shifts each ingredient six entries on in the enum: raw becomes cooked and cooked
            // becomes burnt, while a burnt piece would pass the last ingredient and is dropped.
            int ingredientIndexIncrease = (int)modularPiece.ingredient + 6;
            if (ingredientIndexIncrease < ingredientCount)
            {
                BurgerModularPieceMessage advanceModularPieceMessage = modularPiece;
                advanceModularPieceMessage.ingredient = (JobBurgerRecipeData.BurgerIngredient)(sbyte)ingredientIndexIncrease;
                // The piece is a copy with only its ingredient replaced; its height and placement
                // are kept.
                advanceMessage.Add(advanceModularPieceMessage);
            }
        }
    }

    private void ConstructBurger_Internal(HawkMessageList<BurgerModularPieceMessage> modularMessage)
    {
        List<JobBurgerRecipeData.BurgerIngredient> burgerIngredients = new(modularMessage.Count);
        List<JobBurgerRecipeData.BurgerIngredient> burgerTop = new(modularMessage.Count);
        List<JobBurgerRecipeData.BurgerIngredient> burgerCenter = new(modularMessage.Count);
        List<JobBurgerRecipeData.BurgerIngredient> burgerBottom = new(modularMessage.Count);

        modularMessage.Sort(delegate(BurgerModularPieceMessage lhs, BurgerModularPieceMessage rhs)
        {
            // Sorts ascending, so lower heightWeight values are stacked first.
            return lhs.heightWeight.CompareTo(rhs.heightWeight);
        });
        foreach (BurgerModularPieceMessage modularPiece in modularMessage)
        {
            burgerIngredients.Add(modularPiece.ingredient);

            // A placement outside these three cases still counts toward recipe matching but is
            // left out of the fallback stack.
            switch (modularPiece.ingredientPlacement)
            {
                case BurgerModularPiece.IngredientPlacement.Top:
                    burgerTop.Add(modularPiece.ingredient);
                    break;
                case BurgerModularPiece.IngredientPlacement.Middle:
                    burgerCenter.Add(modularPiece.ingredient);
                    break;
                case BurgerModularPiece.IngredientPlacement.Bottom:
                    burgerBottom.Add(modularPiece.ingredient);
                    break;
            }
        }

        if (!TryCreateRecipeFromIngredients(burgerIngredients))
        {
            // Each offset is increased before use, so the first piece sits at 0.12; with two
            // bottom and one middle piece they land at 0.12, 0.24 and 0.36, and the top pieces
            // continue from 0.48.
            var bottomOffset = 0f;
            for (int i = 0; i < burgerBottom.Count; i++)
            {
                CreateModularPieceAtOffset(bottomOffset += ModularPieceOffsetStep, burgerBottom[i]);
            }

            var centerOffset = bottomOffset;
            for (int i = 0; i < burgerCenter.Count; i++)
            {
                CreateModularPieceAtOffset(centerOffset += ModularPieceOffsetStep, burgerCenter[i]);
            }

            var topOffset = centerOffset;
            for (int i = 0; i < burgerTop.Count; i++)
            {
                CreateModularPieceAtOffset(topOffset += ModularPieceOffsetStep, burgerTop[i]);
            }
        }
    }

    private bool TryCreateRecipeFromIngredients(List<JobBurgerRecipeData.BurgerIngredient> burgerIngredients)
    {
        // With no recipes the caller falls back to placement stacking.
        if(recipes == null || recipes.Length == 0) 
        {
            return false;
        }

        JobBurgerRecipeData foundRecipe = null;
        // This local list hides the ingredients field, and IsRecipe fills it with the recipe's
        // order; only the first matching recipe is used.
        List<JobBurgerRecipeData.BurgerIngredient> ingredients = new();
        foreach (JobBurgerRecipeData burgerRecipe in recipes)
        {
            if (burgerRecipe && burgerRecipe.IsRecipe(burgerIngredients, ingredients))
            {
                foundRecipe = burgerRecipe;
                break;
            }
        }

        if (foundRecipe)
        {
            float bottomOffset = 0f;
            var pieceIngredients = ingredients;
            // Walks the recipe list backwards, so its last entry is placed lowest at 0.12.
            for (int i = pieceIngredients.Count - 1; i >= 0; i--)
            {
                CreateModularPieceAtOffset(bottomOffset += ModularPieceOffsetStep, pieceIngredients[i]);
            }
        }

        // Unity's object-to-bool conversion makes this true only when a recipe was found.
        return foundRecipe;
    }

    private void CreateModularPieceAtOffset(float yOffset, JobBurgerRecipeData.BurgerIngredient ingredient)
    {
        if (ingredient == JobBurgerRecipeData.BurgerIngredient.None)
        {
            // Nothing to do... bail out
            return;
        }

        Mesh ingredientMesh = GetCookedIngredientMesh(ingredient);
        // With no mesh for the ingredient, no object is made and nothing is tracked, so an
        // unlisted ingredient adds nothing to the ingredients list.
        if (ingredientMesh)
        {
            // The new object is a child of this burger and stacked on its local up axis.
            GameObject ingredientMeshGO = new GameObject($"Ingredient: {ingredient.ToString()}")
            {
                transform =
                {
                    parent = transform,
                    localPosition = Vector3.up * yOffset
                }
            };
            
            var meshFilter = ingredientMeshGO.AddComponent<MeshFilter>();
            if (meshFilter)
            {
                meshFilter.sharedMesh = ingredientMesh;
            }
            
            var meshRenderer = ingredientMeshGO.AddComponent<MeshRenderer>();
            if (meshRenderer)
            {
                meshRenderer.sharedMaterial = modularMaterial;
            }
            
            ingredientMeshGO.AddComponent<BoxCollider>();

            // Track ingredients in this burger
            int ingredientCount = System.Enum.GetValues(typeof(JobBurgerRecipeData.BurgerIngredient)).Length - 1;
            {
                // Same six-entry shift as in ConstructBurger, so this list holds each placed
                // piece's shifted ingredient, not the placed one, and pieces past the last
                // ingredient add nothing.
                int ingredientIndexIncrease = (int)ingredient + 6;
                if (ingredientIndexIncrease < ingredientCount)
                {
                    ingredients.Add((JobBurgerRecipeData.BurgerIngredient)(sbyte)ingredientIndexIncrease);
                }
            }
        }
    }

    private void ClientConstructBurger(HawkNetReader reader, HawkRPCInfo info)
    {
        byte[] burgerBytesMessage = reader.ReadBytesAndSize();
        HawkMessageList<BurgerModularPieceMessage> message = burgerBytesMessage.Deserialize<HawkMessageList<BurgerModularPieceMessage>>();
        // Goes through the same bCreated guard; it is not the server here, so no RPC is sent
        // again.
        ConstructBurger(message);
    }

    public Mesh GetCookedIngredientMesh(JobBurgerRecipeData.BurgerIngredient ingredient)
    {
        // Linear search that returns the first matching entry, or null when the ingredient has
        // none.
        for (int i = 0; i < burgerCookedMeshes.Length; i++)
        {
            if (burgerCookedMeshes[i].ingredient == ingredient)
            {
                return burgerCookedMeshes[i].mesh;
            }
        }
        return null;
    }

    public List<JobBurgerRecipeData.BurgerIngredient> GetIngredients()
    {
        // Returns the live list, so changes made by callers affect this burger.
        return ingredients;
    }

    public List<BurgerModularPieceMessage> GetAdvanceMessage()
    {
        return advanceMessage;
    }

    // The height step between modular parts of the burger.
    private const float ModularPieceOffsetStep = 0.12f;
    #endregion
    #region RPCs
    private byte RPC_CONSTRUCT_BURGER;
    #endregion
    #region Serialized Fields
    [SerializeField]
    private Material modularMaterial;
    [SerializeField]
    private JobBurgerRecipeData[] recipes;
    [SerializeField]
    private ConstructedBurgerMesh[] burgerCookedMeshes;
    #endregion

    /// <summary>
    /// Set once by ConstructBurger and never cleared.
    /// </summary>
    private bool bCreated = false;
}
