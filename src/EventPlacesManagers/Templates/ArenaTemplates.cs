using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using lanlara.src.EventPlacesManagers.Places;
using lanlara.src.Network;
using lanlara.src.Scoring;
using Newtonsoft.Json;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace lanlara.src.EventPlacesManagers.Templates
{
    /// <summary>A prebuilt arena: a schematic with the place types and spawn offsets of the place it makes.</summary>
    public class ArenaTemplate
    {
        public string Code;
        public string Description;
        public List<string> PlaceTypes = new List<string>();
        /// <summary>File name (without .json) in the schematics folder.</summary>
        public string Schematic;
        /// <summary>The blocks are meant to appear only during the event.</summary>
        public bool OnDemand;
        /// <summary>Offsets from the paste origin; spawn i belongs to team i.</summary>
        public List<BlockPos> Spawns = new List<BlockPos>();

        [JsonIgnore] public string File;
    }

    /// <summary>A build: block codes at offsets from its origin corner, inside Size.</summary>
    public class Schematic
    {
        public BlockPos Size = new BlockPos();
        public List<PlacedBlock> Blocks = new List<PlacedBlock>();
    }

    /// <summary>One admin's template placed for editing its spawn offsets.</summary>
    public class TemplateSession
    {
        public string TemplateCode;
        public long PlaceId;
        public BlockPos Origin;
        public List<BlockPos> Offsets;
    }

    /// <summary>
    /// Arena templates (mod config arenas/) and schematics (mod config schematics/), both seeded on
    /// first start from the mod's config assets; pasting one registers a place whose replaced blocks
    /// are remembered for the restore. The origin is the block under the admin, so a schematic's
    /// bottom layer replaces the ground they stand on.
    /// </summary>
    public class ArenaTemplates
    {
        private readonly ICoreServerAPI sapi;
        private readonly DefaultEventPlacesManager places;
        private readonly BlockRestore blocks;
        private readonly string templateFolder;
        private readonly string schematicFolder;

        /// <summary>Open edit sessions by admin uid.</summary>
        public Dictionary<string, TemplateSession> Sessions { get; } = new Dictionary<string, TemplateSession>();

        public ArenaTemplates(ICoreServerAPI sapi, DefaultEventPlacesManager places, BlockRestore blocks)
        {
            this.sapi = sapi;
            this.places = places;
            this.blocks = blocks;
            templateFolder = JsonStore.SeededFolder(sapi, "arenas");
            schematicFolder = JsonStore.SeededFolder(sapi, "schematics");
        }

        /// <summary>Read from disk each time, so files dropped in show on the next refresh.</summary>
        public List<ArenaTemplate> Templates()
        {
            var list = new List<ArenaTemplate>();
            foreach (var file in Directory.GetFiles(templateFolder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    var template = JsonConvert.DeserializeObject<ArenaTemplate>(File.ReadAllText(file));
                    template.Code ??= Path.GetFileNameWithoutExtension(file);
                    template.File = file;
                    list.Add(template);
                }
                catch (Exception e) { sapi.World.Logger.Error("[lanlara] Skipping template file {0}: {1}", Path.GetFileName(file), e.Message); }
            }
            return list;
        }

        public ArenaTemplate Find(string code) => Templates().FirstOrDefault(t => string.Equals(t.Code, code, StringComparison.OrdinalIgnoreCase));

        public IEnumerable<string> SchematicNames() =>
            Directory.GetFiles(schematicFolder, "*.json").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.Ordinal);

        /// <summary>The schematic, or null when there is no readable file of that name.</summary>
        public Schematic LoadSchematic(string name)
        {
            string file = Path.Combine(schematicFolder, name + ".json");
            try { return File.Exists(file) ? JsonConvert.DeserializeObject<Schematic>(File.ReadAllText(file)) : null; }
            catch (Exception e) { sapi.World.Logger.Error("[lanlara] Unreadable schematic {0}: {1}", name, e.Message); return null; }
        }

        private void Write(ArenaTemplate template) =>
            JsonStore.WriteAtomic(template.File, template, sapi.World.Logger, "arenas/" + Path.GetFileName(template.File));

        private List<PlacedBlock> Paste(Schematic schematic, BlockPos origin, out string unknown) =>
            blocks.Set(schematic.Blocks.Select(b => new PlacedBlock(origin.AddCopy(b.X, b.Y, b.Z), b.Block)), out unknown);

        /// <summary>Pastes the template's schematic at the origin and registers the arena as a ready
        /// place; an on-demand one is put back at once unless kept (for a session).</summary>
        public PlaceEditResult Place(string code, BlockPos origin, out EventPlace place, bool keep = false)
        {
            place = null;
            var template = Find(code);
            var schematic = template == null ? null : LoadSchematic(template.Schematic);
            if (schematic == null) return PlaceEditResult.Fail(template == null ? $"There is no template '{code}'." : $"Template '{code}' has no schematic '{template.Schematic}'.");
            var replaced = Paste(schematic, origin, out string unknown);
            if (replaced == null) return PlaceEditResult.Fail($"Schematic '{template.Schematic}' names an unknown block '{unknown}'.");
            place = places.Add(new EventPlace
            {
                Name = template.Code,
                Description = template.Description,
                Types = template.PlaceTypes.ToList(),
                BoundsMin = origin.Copy(),
                BoundsMax = origin.AddCopy(schematic.Size.X - 1, schematic.Size.Y - 1, schematic.Size.Z - 1),
                Spawns = template.Spawns.Select(o => origin.AddCopy(o.X, o.Y, o.Z)).ToList(),
                SchematicTemplateCode = template.Code,
                SchematicOnDemand = template.OnDemand
            });
            blocks.Remember(place.Id, BlockRestore.Paste, replaced);
            if (!keep) Stage(place, false);
            return PlaceEditResult.Success($"Template '{template.Code}' placed as place #{place.Id} at ({origin.X}, {origin.Y}, {origin.Z}).");
        }

        /// <summary>An on-demand place's blocks: pasted (what they replace remembered) while a match
        /// holds it, put back when it is freed. Other places keep theirs.</summary>
        public void Stage(EventPlace place, bool present)
        {
            if (!place.SchematicOnDemand) return;
            // Anything still pasted goes back first, so only the world's own blocks are remembered.
            blocks.PutBack(blocks.Take(place.Id, BlockRestore.Paste));
            var schematic = present && place.BoundsMin != null ? LoadSchematic(Find(place.SchematicTemplateCode)?.Schematic ?? "") : null;
            var replaced = schematic == null ? null : Paste(schematic, place.BoundsMin, out _);
            if (replaced != null) blocks.Remember(place.Id, BlockRestore.Paste, replaced);
        }

        /// <summary>One step of an admin's template session; feet is where the admin stands.</summary>
        public PlaceEditResult Act(IServerPlayer admin, TplAction action, string code, BlockPos feet)
        {
            Sessions.TryGetValue(admin.PlayerUID, out var session);
            if (action == TplAction.Start)
            {
                var origin = feet.AddCopy(0, -1, 0);
                var result = Place(code, origin, out var place, keep: true);
                if (result.Ok) Sessions[admin.PlayerUID] = new TemplateSession
                {
                    TemplateCode = place.SchematicTemplateCode, PlaceId = place.Id, Origin = origin,
                    Offsets = place.Spawns.Select(s => new BlockPos(s.X - origin.X, s.Y - origin.Y, s.Z - origin.Z)).ToList()
                };
                return result;
            }
            if (session == null) return PlaceEditResult.Fail("You have no template session.");
            var sessionPlace = places.Find(session.PlaceId);
            switch (action)
            {
                case TplAction.RequestState:
                    return PlaceEditResult.Success($"Editing template '{session.TemplateCode}'.");
                case TplAction.AddSpawn:
                    session.Offsets.Add(new BlockPos(feet.X - session.Origin.X, feet.Y - session.Origin.Y, feet.Z - session.Origin.Z));
                    break;
                case TplAction.Clear:
                    session.Offsets.Clear();
                    break;
                case TplAction.Save:
                    var template = Find(session.TemplateCode);
                    if (template == null) return PlaceEditResult.Fail($"The template '{session.TemplateCode}' is gone.");
                    template.Spawns = session.Offsets.ToList();
                    Write(template);
                    return PlaceEditResult.Success($"Template '{template.Code}' saved with {template.Spawns.Count} spawn(s).");
                case TplAction.Cancel:
                    if (sessionPlace?.Occupied == true) return PlaceEditResult.Fail(Lang.Get("lanlara:place-in-use"));
                    Sessions.Remove(admin.PlayerUID);
                    blocks.Release(session.PlaceId, true);
                    if (sessionPlace != null) places.Remove(sessionPlace);
                    return PlaceEditResult.Success($"Template '{session.TemplateCode}' removed and the world restored.");
                case TplAction.Finish:
                    Sessions.Remove(admin.PlayerUID);
                    if (sessionPlace?.Occupied == false) Stage(sessionPlace, false);
                    return PlaceEditResult.Success($"Template session ended; place #{session.PlaceId} stays.");
            }
            // The placed arena's spawns follow the offsets, so Finish keeps what was edited.
            if (sessionPlace != null)
            {
                sessionPlace.Spawns = session.Offsets.Select(o => session.Origin.AddCopy(o.X, o.Y, o.Z)).ToList();
                places.SavePlace(sessionPlace);
            }
            return PlaceEditResult.Success($"{session.Offsets.Count} spawn offset(s) on '{session.TemplateCode}'.");
        }

        /// <summary>Writes a new template for an existing schematic; an existing code is never overwritten.</summary>
        public PlaceEditResult CreateFromSchematic(string schematic, string code, string[] types, bool onDemand)
        {
            if (LoadSchematic(schematic) == null) return PlaceEditResult.Fail($"There is no schematic '{schematic}'.");
            if (string.IsNullOrWhiteSpace(code) || Find(code) != null) return PlaceEditResult.Fail($"Template code '{code}' is empty or taken.");
            code = code.Trim();
            Write(new ArenaTemplate
            {
                Code = code, Schematic = schematic, OnDemand = onDemand, PlaceTypes = (types ?? new string[0]).ToList(),
                File = Path.Combine(templateFolder, code + ".json")
            });
            return PlaceEditResult.Success($"Template '{code}' created from schematic '{schematic}'.");
        }
    }
}
