/*
 * Builds a buildable "Trophy Vault" piece by cloning the wooden chest prefab under an inactive,
 * persistent holder, stripping its scripts down to ZNetView, Piece and WearNTear, then adding
 * TrophyVault and a visual model. The piece icon comes from the cached embedded image, then from a
 * rendered icon, and otherwise stays the chest's icon. The clone is registered in ZNetScene's
 * prefab list and its private name-hash dictionary. TryFinalize then sets costs and the workbench,
 * and adds the piece to the Hammer's build table. TryFinalize returns early until ObjectDB has
 * items, so it can be called again after Init once items exist.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using BrareZa.Visuals;

namespace BrareZa
{
  public static class TrophyVaultPrefabs
  {
    /// <summary>
    /// Used as the clone's name, the key hashed into m_namedPrefabs and the match for removing
    /// duplicates from both lists, so renaming it changes the registered hash.
    /// </summary>
    public const string PrefabName = "brareza";
    /// <summary>
    /// Parent of the current VaultPrefab; destroying it on a later Init also takes the previous
    /// clone with it.
    /// </summary>
    private static GameObject _holder;
    /// <summary>
    /// Set only after a successful decode, so a failed decode is retried on the next call.
    /// </summary>
    private static Sprite _customPieceIcon;
    private const string EmbeddedPieceIconBase64 = "iVBORw0KGgoAAAANSUhEUgAAAIAAAACACAYAAADDPmHLAAAM10lEQVR4nO1dXYhdRx3/z/3Yu7vZTbI2CFJJYoPED6IkRVqqYlSsQh40RLDk7hL0wReLL6GKL33IiyjkRdKXvpXkRkHTT6NQak1prQ3Y2BIVrKS2BRVETTbZ3M+9Z+T3n4875/Tu5m66u/fMnPnByd5zz5zZ3P395j//mTPzu0QRERERERERERERERERERERERERERERERERERERERERoUFQzrFtZlpS4Fhcao6NhwrlnPj7D95HoeLZCy+P+7+QTwGA/CIQP7d9G129tjjW/0vuBFAE8ue2b6O8IDcCKErIn8sR+blJAovQ6gGXfBP6x5kA5kIARcjyR8U4xJCbLmC1COBmy3t27yRfcOWtd9b02caBSt5DP/5As9OT/PpGs00+kX+/B5+tkteEz7QM8wcKsdXP5uCzbWqfc+LYzjX194/+eil1nucIcPzIDnqvn60QOcDx735mpHInf/LS0PfzNoxaz882DpTG/R+IGC+iAAqOTe8CxhH+OPEYln2I9U2C8hTaR4UYxwjgzve/b9Uy//j3/4ZmyEiU1poDSId4ucIHF+v0V8Ds3nv5bIVIAsfR6iX/WYU6BdtWFZKE1KfrHA18QSVk8hXh+FkiKpVIgnwjABxJQiQSLshCKKAIghDAsD7eJV+WykTlMslyhV772xt8ff9ddxFRnwgaEAnrgUXgVlIAQXgvgKF9PBOvWrsUJaJKhWRlggiHKVutkRBdksuGdfwzUAATr0/XK0fII7wWwKAnd0g3zdaQX9bkT0yqw2BiUpGL+/vLJCSigFujYp+v5+Gx6QbBawFYBdh+XpPOh1D9frmqyZ8iqrkCmLJVCIgF+QDnBokSQyK5azBaCFUB3k8EKX5AtiBZqtD8X97mFo8QL6u61eMA+TVFOqM2uIZyXL4yoe4vVVR9ZuQQMLwXgIJq+fN//jufLbz+V0U2jsktRJPTfAhXAPo9wnVdlu8j4no4koTa7EMQgJvwqaNEpz+5115feOWSIncKxwwJQ7S5ja/NqOuTW1R5Da6Hu5GBBkKNBN4KwGToJts3ff7pe/fbIgvPXyAB8jXJAi3eAOdTOGa4nAHfX9I5hHC6gUAV4KUAOFfDCzfbB2kY75eqdPqLB23Z+SfOkZjUIqgNBMDkT87wdQO+r1TV9WDiyAhBiy1AEXgnAEuCmeQxQz1k+5UqUXWCqFqjM4eP2Hvqjz3K5AtHADiv430NLl+tqfsrVVUf6hUlNcIwXUF2sshzeCcAQNoZPkzyVNPjfOdoHPu2vad+6kdEE7X0uQaXG3K/mjyq8u9RYqPgUPJ52Jee5EHGP0WiNkmCz2t8NB78nr337UceJizcchdvNXBdl8V9uB/1cH1GBOXMsDCgEOCdAAw4NIMYhH09zheaNIRxgffLFRLlCp196AT90In+AM7PPnSCr3M5031ABGbSCHVxd6C6ghDh50ygztDNg53bxauPPDxy2f0f2p15lBwG/JS1eZwb+u/cBPgZARAEZMKPdDGFO8gB0Ifr2T0e5qnJn/qpH/M9bjfwg6b6yTlAp0WyfZOodZOofZNkp0nUbhN1W0TdNoleh39fiPAuAqjJOSzmkER4irfcZZKYrHaLZKdNks87fBjygV3fOUH/IeLDoI7ruizuw/2ox5KP+vvL/PtUGhjWDLF3AgCwcENQQgJP8JZ7jgjShzvObzz4fUW0e67B5Ybcz/Wi/iRRvy+8HsA/AdjFGUYECM2IBP0ek0W9LlGvk5rh43F+p6lCu0GnmZon4PK9jrofpKM+vU4Av8cuFAlslZB3AkiRoOdnWQSIBgmWePVo4TcXUjN8sr1EEv27IwCcy/ZSasaQ70t6uh4tLj31p2edg4OXAmCYhT/8VGiwyHPhlT/aIqe/cJBkS5OP5K7tRACct3AscTkDvt8uDgmz3w9CAJYPs2JHJvZ5PnD63gNMMmf2EAFed1r2usr6l2zmz+U1uB5u/YNZv0D591cAaUheyZN6ng+ycYBotPw2coCBAMx7ZITRaaXWE6j6Asz6QhOA6QYaez/I52c+touzdx6795ysHsM7VwAdJ9vv6bH+cpfvB1CfDf8Bw9uJIIZZsoskTSTU2HsnCU4O+mqdQFIiIaXTjp0WnRnnCyfhU/U4z30DVoHXAkgt2XbX9vPgQJAQkpd6m3Kc3Bm443ypyHdJT+0dpHDhtQAAfj6DF3qoxshs9JDLaOGSJIZ35j6M+ft9O8mTut8WCpv8IAQAZIdpHBX0yJDX9nPDxzCxr57q8dyBGjamyC8A4YXzCLI7gs3iUdMh8JM9qUP/5vsIRY+gNZotGPJHdRQ127zw06zjG2z9UruBhF1aoCRgfq439t3xRspHKE9GEl50ASB/rVayvN0LrVvPG3MO4BCsQr6wrX8jyIcdHFr9oc9/gM/P//ZflDdUQiSfsqSqZGBoqBcb1OqHkT+qi9hmIrceQSfPqaf262EivVEkrxby92XIV58nP6E/tx5BD3zW+8lJyob8U89cp063y/5B0SNoBOQxVK41woF8EJ93+N/ccojznpCf2yQwT8Ok24Ev5OdSAD97MeF+Erhjbjv5gv9evUa1iYEHkS+IXUDBkbsIsJFYySm0yAheACtt5nQdRgQVF0ELIOUYOgTCXC+wCIIVwLvtYs3TQFPA8QIssAgqoZNv/IHZLhZbyvFMgNcC6LX/jk1sERUQ5ijAbfnsI1DlTaRH//Qm1S9fsZ6AEv7Bzp8g/DXABYgALonWP0gbP9j3sXMYm0F7uivARlNeJVS8KBBEBLB7Qxy/Z6nDvoTDB7aIX3zNlp9/+Q8kYRlXrVn3Dy7vmEA5e0KCRiWkIZ61emby4R9k7GOUMUDjq4fZ66f+xOPsHSCRA+htYDCM5sWDzl5AW2fACaKXEeBdrd04hwlBCVo9h314/kySrE3T/Au/Uzcaa1hsCX/ueT6X7BWMfKCiIob+YgnlROYklIHZw3krgFSGb1t7iRK0eCR7bBStWj36eraCRet/YME6iDXq3+T3hLaRldpJRAlBmUIlrhhGmFPwFd4JwIVqqfALVHZx3JrRqkHq1CzR9CzNP/ucKoxEEOaPpTKJiur56ud/xVaxNDWr7pmc4YjB7uGorzTID0KFlwJwh3j8VTC6r+fEDt7A01tJbNnKVrBA4+ix9HcF4b35b6nK4CI+PUu0ZSsLBkLgroI9AmE1V9aWseG1fj+TQPNNYHpm79U3lUX8MJzUdgCXnnxsxev1x39BxzMeglncvXuX2mpmv0OGgoGXEWAtWI3c47cgvgjwLwLYnZ4qnB/Ys4ct4pDIqaRuC4fv+rmfc/EDXzpMtIxJH+X5o8Z4ymNYVCao/stnOBI0vv4N5TEEpzBtGiFgKcMWcc53hwTU+r2NALyjh8fqUo3jjUkUCDZGUfAKOHSIZPMGyaXrREvXiG4u8k+B10uLJJvX6cxXvqwqBfHLXZJsEqUP1Jv09e7h4Lj3VwAWnNThoY4iHuRJeAM+/ZS6zvYwN0g0r5NoLZHAa20ZI5p4/wYRDowInn6KBBxDrDlkl0XFAggy/fNUAO4uXg7NMHDs94lAFsI1XD/Q+j/3aUU0u4O1SHRb2jVEH2wseZPLNO77lPUNQthXW8cRUfrpmcEAZwS9EwCQJkF91ZsK/12qv/h79Xa7SQKWMLB/gWVMf5lKSZ9KEp4AfdW6e0YIargw/9JFZR3DrV97BJrdwwGS760AsjZxTBSe76P/xxj/7o8rYtn3R4dx05L5GNwjkBz22tT4xIdVtSwW7Q7qbB0PkXy/BZB9MJAkVH9db8PWjp+2D9dEployCyEhkcBvWNvNEtHRy1cGriEaAU8EejgMzI4GrXl0Qmc/unOwC9i08pQngPrJy7+Mgwjhusryf/oR5TRmJnxCNoj0XgAMl0j+mtf0fK0hP0ski0ffyxjyPQChh/7gXMIGrTl93bzIEmlEAAx1AQ806RurAEb3CNph/QFGdQlbiUTnx0qXKfugZ6OIV1vfdwz1CCpMBBh16/fJc0+OXKdYBxIFbRzgDfDPF76Wy82vXncBWeQtZHe6amThkp83BCWAPKGTafUr4Xas7wrhEeQ7+ceP7LjlZwX5c9u38eur1xZpHMidRxDgqz+AwWqfz3w2wJB/KwEsLjVFUAKggmNuCPH3HNiXKnPx0uUwBeAKYc/unVQUXHnrnRTxhvws8Yb8Kpa1Y1a719tQAcQkcAxYqdVnyd8MRAHkiHhgM8kfWxdQ1DzgniHE36rVB9UFGOJX+kMUDRfH1OrHEgGK2upXwyjEBxUBsllwkXF1TBM/WcQkMKdAywc2svUDUQA5xEaH/bDWBAaG3iaSD8QIULCQn0UUQAFbvYsogAK2ehdxHmCMGCfxEREREREREREREREREREREREFw/8Bkdxl0ahFQ54AAAAASUVORK5CYII=";

    /// <summary>
    /// Stays null until Init gets past the chest lookup, and TryFinalize does nothing while it is
    /// null.
    /// </summary>
    public static GameObject VaultPrefab { get; private set; }

    // Builds the vault prefab from the wooden chest and registers it; safe to call again on scene reload.
    public static void Init(ZNetScene scene)
    {
      // A null scene leaves any earlier VaultPrefab and registration untouched.
      if (scene == null) return;

      GameObject sourcePiece = scene.GetPrefab("piece_chest_wood");
      if (sourcePiece == null)
      {
        BrareZaPlugin.Log?.LogError("Base piece_chest_wood not found in ZNetScene!");
        return;
      }

      if (_holder != null)
      {
        // Destroy is deferred to the end of the frame, so the old clone still exists briefly;
        // RegisterInScene removes its same-named entry from m_prefabs.
        UnityEngine.Object.Destroy(_holder);
      }

      // The inactive holder keeps the template clone from running in the scene.
      _holder = new GameObject("BrareZa_Holder");
      _holder.SetActive(false);
      UnityEngine.Object.DontDestroyOnLoad(_holder);

      // Instantiated under the inactive holder, so the clone is inactive in the hierarchy and its
      // components' Awake does not run; false keeps local rather than world placement.
      VaultPrefab = UnityEngine.Object.Instantiate(sourcePiece, _holder.transform, false);
      VaultPrefab.name = PrefabName;

      // Strip every script on the clone other than ZNetView, Piece and WearNTear so the
      // vault starts as a clean piece before TrophyVault is attached.
      foreach (MonoBehaviour script in VaultPrefab.GetComponents<MonoBehaviour>())
      {
        // GetComponents returns an array, so destroying entries does not disturb the loop;
        // DestroyImmediate removes them at once instead of at frame end, before TrophyVault and
        // the model are added.
        if (!(script is ZNetView) && !(script is Piece) && !(script is WearNTear))
        {
          UnityEngine.Object.DestroyImmediate(script);
        }
      }

      Piece piece = VaultPrefab.GetComponent<Piece>();
      piece.m_enabled = true;
      piece.m_name = "Trophy Vault";
      piece.m_description = "Ancient runic cabinet holding and displaying all monster and boss trophies.";
      piece.m_category = Piece.PieceCategory.Furniture;
      piece.m_canBeRemoved = true;
      piece.m_primaryTarget = false;
      // The chest's icon is the fallback; it is replaced below only if a custom or rendered sprite
      // is obtained.
      piece.m_icon = sourcePiece.GetComponent<Piece>()?.m_icon;

      VaultPrefab.AddComponent<TrophyVault>();

      // Visual model on top of the cloned cabinet.
      TrophyVaultModel.Build(VaultPrefab, scene);

      // Attempt to load custom icon from embedded Base64 resource
      try
      {
        // The rendered icon is tried only when the embedded one is null; Render returns null
        // rather than a blank sprite.
        Sprite customIcon = GetCustomPieceIcon() ?? IconRenderer.Render(VaultPrefab);
        if (customIcon != null)
        {
          piece.m_icon = customIcon;
        }
      }
      catch (Exception ex)
      {
        BrareZaPlugin.Log?.LogWarning("Icon loading skipped: " + ex.Message);
      }

      // Registered only after components and icon are in place.
      RegisterInScene(scene, VaultPrefab);

      BrareZaPlugin.Log?.LogInfo("Trophy Vault prefab created and registered!");

      // Finalize insertion into the player's Hammer building menu
      TryFinalize();
    }

    // Loads the piece icon from the embedded image once and caches it.
    public static Sprite GetCustomPieceIcon()
    {
      if (_customPieceIcon != null) return _customPieceIcon;

      try
      {
        // Invalid Base64 throws a FormatException, which the catch below logs.
        byte[] iconData = Convert.FromBase64String(EmbeddedPieceIconBase64);
        // LoadImage resizes the texture to the decoded image, so the 128x128 here is only a
        // starting size and the sprite rect below reads the loaded width and height.
        Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        if (ImageConversion.LoadImage(texture, iconData))
        {
          // Centered pivot with 100 pixels per unit.
          _customPieceIcon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100.0f);
          return _customPieceIcon;
        }
      }
      catch (Exception ex)
      {
        BrareZaPlugin.Log?.LogError("Failed to load custom piece icon: " + ex.Message);
      }

      // Reached on decode failure or a false LoadImage result; nothing is cached.
      return null;
    }

    private static void RegisterInScene(ZNetScene scene, GameObject prefab)
    {
      if (scene == null || prefab == null) return;

      // Remove any stale duplicates with our name
      scene.m_prefabs.RemoveAll(p => p == null || (p != prefab && p.name == prefab.name));
      if (!scene.m_prefabs.Contains(prefab))
      {
        scene.m_prefabs.Add(prefab);
      }

      // Register via private named prefab dictionary
      int hash = prefab.name.GetStableHashCode();
      // If this private field is absent or is not a Dictionary<int, GameObject>, this step is
      // skipped silently and only m_prefabs holds the vault.
      FieldInfo field = typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.NonPublic | BindingFlags.Instance);
      if (field?.GetValue(scene) is Dictionary<int, GameObject> namedPrefabs)
      {
        // The indexer overwrites an older prefab stored under the same hash instead of throwing on
        // a duplicate key.
        namedPrefabs[hash] = prefab;
      }
    }

    public static void TryFinalize()
    {
      // An empty m_items means items are not loaded yet, so the call returns and can be repeated
      // later.
      if (VaultPrefab == null || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return;

      GameObject hammerItemPrefab = ObjectDB.instance.GetItemPrefab("Hammer");
      if (hammerItemPrefab == null) return;

      ItemDrop hammerDrop = hammerItemPrefab.GetComponent<ItemDrop>();
      if (hammerDrop == null || hammerDrop.m_itemData == null || hammerDrop.m_itemData.m_shared == null) return;

      PieceTable pieceTable = hammerDrop.m_itemData.m_shared.m_buildPieces;
      if (pieceTable == null) return;

      // Assign build requirements and crafting station
      Piece piece = VaultPrefab.GetComponent<Piece>();
      if (piece != null)
      {
        // A fresh list each call, so repeated calls replace the costs rather than append to them.
        List<Piece.Requirement> reqs = new List<Piece.Requirement>();
        ItemDrop wood = ObjectDB.instance.GetItemPrefab("Wood")?.GetComponent<ItemDrop>();
        ItemDrop fineWood = ObjectDB.instance.GetItemPrefab("FineWood")?.GetComponent<ItemDrop>();
        ItemDrop iron = ObjectDB.instance.GetItemPrefab("Iron")?.GetComponent<ItemDrop>();

        // With all items present the cost is FineWood 10, Iron 2 and BoneFragments 5; Wood 10 is
        // used only when FineWood is missing, and any missing item is simply left out.
        if (fineWood != null) reqs.Add(new Piece.Requirement { m_resItem = fineWood, m_amount = 10, m_recover = true });
        else if (wood != null) reqs.Add(new Piece.Requirement { m_resItem = wood, m_amount = 10, m_recover = true });
        
        if (iron != null) reqs.Add(new Piece.Requirement { m_resItem = iron, m_amount = 2, m_recover = true });

        ItemDrop boneFragments = ObjectDB.instance.GetItemPrefab("BoneFragments")?.GetComponent<ItemDrop>();
        if (boneFragments != null) reqs.Add(new Piece.Requirement { m_resItem = boneFragments, m_amount = 5, m_recover = true });

        piece.m_resources = reqs.ToArray();
        piece.m_category = Piece.PieceCategory.Furniture;

        // Looks up ZNetScene.instance rather than the scene passed to Init; when it is null or
        // lacks the workbench, the crafting station is left as it was.
        GameObject wbPrefab = ZNetScene.instance?.GetPrefab("piece_workbench");
        if (wbPrefab != null)
        {
          piece.m_craftingStation = wbPrefab.GetComponent<CraftingStation>();
        }
      }

      // Insert into build table (clean existing duplicate references first)
      pieceTable.m_pieces.RemoveAll(p => p == null || p.name == PrefabName);
      int chestIndex = pieceTable.m_pieces.FindIndex(p => p != null && p.name == "piece_chest_wood");
      if (chestIndex >= 0)
      {
        // Placed directly after the wooden chest so the two sit together in the build menu;
        // otherwise the vault goes at the end.
        pieceTable.m_pieces.Insert(chestIndex + 1, VaultPrefab);
      }
      else
      {
        pieceTable.m_pieces.Add(VaultPrefab);
      }

      BrareZaPlugin.Log?.LogInfo("Trophy Vault successfully inserted into Hammer table!");
    }
  }
}
