/*
 * Adds each trade research definition to the technology table and later completes the added
 * prototypes. Register places base entries beside technology 1826, exchange tiers on a row above
 * the topmost technology with ID 2000 or more, and other upgrades on the row above that. It also
 * records ownership of each entry. Finalize uses that ownership to preload owned technologies.
 * Finalize also dedupes unlocks on owned techs and on 1604 and 1605, then applies icons and
 * translations.
 */
using System;
using System.Linq;
using UnityEngine;
using xiaoye97;

namespace MELROVAN.DeliveryBootstrap {
    internal static class TechnologyRegistration {
        internal static void Register() {
            // The row sits 4 units above the smallest y among technologies with IDs from 2000 up.
            float belt=LDB.techs.dataArray.Where(tech=>tech.ID>=2000).Min(tech=>tech.Position.y)-4f;
            TechProto battlefield=LDB.techs.Select(1826)??throw new InvalidOperationException("Cannot locate battlefield analysis technology.");
            var battlefieldPosition=new Vector2(battlefield.Position.x-4f,battlefield.Position.y);
            // Exchange entries go at x 9, 13, 17 and so on on that row, and other upgrades follow
            // the same x steps one row higher.
            const float exchangeStart=9f;int exchangeIndex=0,feeIndex=0;
            foreach(var data in MELROVAN.Core.TradeResearch.Definitions) {
                // Throws if the ID is already in use, so an existing technology is never replaced.
                if(LDB.techs.Select(data.Id)!=null) throw new InvalidOperationException("MELROVAN technology ID conflict: "+data.Id);
                ItemProto icon=LDB.items.Select(data.IconItemId);
                TechProto technology=new TechProto {
                    ID=data.Id,Name=data.RegistrationName,name=data.Name,Desc=data.Description,Conclusion=data.Conclusion,Published=true,
                    Level=data.Level,MaxLevel=data.Level,IsLabTech=data.Items.Any(id=>id>=6001&&id<=6006),IconPath=icon.IconPath,
                    IconTag=data.InlineIconTag,Items=data.Items,ItemPoints=data.ItemPoints,HashNeeded=data.HashNeeded,
                    PreTechs=data.Previous==0||data.ImplicitPrevious?Array.Empty<int>():new[]{data.Previous},
                    PreTechsImplicit=data.ImplicitPrevious?new[]{data.Previous}:Array.Empty<int>(),
                    PreItem=Array.Empty<int>(),UnlockRecipes=Array.Empty<int>(),UnlockFunctions=Array.Empty<int>(),UnlockValues=Array.Empty<double>(),
                    AddItems=Array.Empty<int>(),AddItemCounts=Array.Empty<int>(),PropertyOverrideItems=Array.Empty<int>(),PropertyItemCounts=Array.Empty<int>(),
                    Position=!data.Upgrade?battlefieldPosition:(data.ExchangeTier>0?new Vector2(exchangeStart+(exchangeIndex++)*4,belt):new Vector2(exchangeStart+(feeIndex++)*4,belt-4))
                };
                LDBTool.PostAddProto(technology);
                // Guards against PostAddProto assigning a different ID, since icon ranks and
                // ownership are keyed by the definition ID.
                if(technology.ID!=data.Id) throw new InvalidOperationException("MELROVAN technology IDs must remain stable.");
                MELROVAN.Core.PrototypeOwnership.Mark("tech",technology.ID,technology);
                // The registration name is used while adding, and the display name replaces it
                // once ownership is recorded.
                technology.Name=data.Name;
            }
        }
        internal static void Finalize(Proto proto) {
            if(!(proto is TechProto technology))return;
            bool ownTechnology=MELROVAN.Core.PrototypeOwnership.Owns("tech",technology.ID,technology);
            if(ownTechnology) technology.Preload();
            // True if any delivery recipe ID currently resolves to a recipe this code owns.
            bool ownRecipe=MELROVAN.Core.DeliveryRecipes.Definitions.Any(definition=>MELROVAN.Core.PrototypeOwnership.Owns("recipe",definition.ItemId,LDB.recipes.Select(definition.ItemId)));
            // 1604 and 1605 are finalized only when an owned delivery recipe exists, and their
            // unlock list is deduped before Preload2.
            if(ownTechnology||ownRecipe&&(technology.ID==1604||technology.ID==1605)) {
                technology.UnlockRecipes=technology.UnlockRecipes.Distinct().ToArray();
                technology.Preload2();
            }
            // Icons and translations run after the preload steps, on owned technologies only.
            if(ownTechnology) TechnologyIcons.Apply(technology);
            if(ownTechnology)PrototypeTranslation.Apply(technology);
        }
    }
}
