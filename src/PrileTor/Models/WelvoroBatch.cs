/*
 * Wraps a server batch response as JSON together with the local playback position, display count,
 * progress sequence and a pending progress report, all in one immutable record. Validate checks
 * the response shape, the scope path, the items and that the playback fields agree with one
 * another. IsPlayable reports that check as a flag. Move produces validated copies with a higher
 * sequence, NextRequest builds the follow-up request from the stored scope, and Overlay merges the
 * playback state into a separate home JSON object.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
namespace WELVORO.Windows.Models;
/// <summary>
/// A null CurrentIndex means no item is shown yet, and DisplayCount must then stay 0.
/// </summary>
internal sealed record WelvoroBatch(JsonElement Response, int? CurrentIndex = null, int DisplayCount = 0, long ProgressSequence = 0, WelvoroProgress PendingProgress = null) {
 /// <summary>
 /// The batch counts as independent only when its business mode equals the one configured for the
 /// client environment.
 /// </summary>
 [JsonIgnore] public bool IsIndependent { get => Wire.OptionalText(Response, "business_mode") == Configuration.ClientEnvironment.BusinessMode; }
 [JsonIgnore] public bool IsLocalDemo { get => IsIndependent && Wire.Get(Response, "local_demo").ValueKind == JsonValueKind.True; }
 [JsonIgnore] public long Revision { get => Wire.Number(Response, "selection_revision"); }
 [JsonIgnore] public string RequestId { get => Wire.Text(Response, "request_id"); }
 [JsonIgnore] public JsonElement[] Items => Wire.Array(Wire.Get(Response, "batch_items"));
 /// <summary>
 /// Indexing Items here does no bounds check of its own, so an out-of-range CurrentIndex is only
 /// caught by Validate.
 /// </summary>
 [JsonIgnore] public JsonElement? Current => CurrentIndex is int current ? Items[current] : null;
 /// <summary>
 /// Only JsonException is turned into false; any other exception type still propagates to the
 /// caller.
 /// </summary>
 [JsonIgnore] public bool IsPlayable { get { try { Validate(); return true; } catch (JsonException) { return false; } } }
 public void Validate(string expectedRequestId = null) { Wire.UniqueFields(Response);
  // Passing expectedRequestId also ties the response to the request that produced it.
  if (Wire.Number(Response, "schema_version") != 2 || Revision <= 0 || string.IsNullOrWhiteSpace(RequestId) || (expectedRequestId != null && RequestId != expectedRequestId) || Wire.Get(Response, "server_time").ValueKind == JsonValueKind.Undefined) throw Wire.Invalid();
  var scope = Wire.Array(Wire.Get(Response, "scope_path_item_ids")).Select(Wire.Text).ToArray(); var root = Wire.OptionalText(Response, "scope_root_item_id"); var nextId = Wire.OptionalText(Response, "next_item_id"); var reason = Wire.OptionalText(Response, "empty_reason");
  // An independent batch with nothing selected is a preview: no scope, no root, no next id and no
  // items, with reason "no_selection".
  var independentPreview = IsIndependent && reason == "no_selection" && scope.Length == 0 && root == null && nextId == null && Items.Length == 0;
  // Outside that preview, the scope path must be non-empty, hold distinct valid ids and contain
  // the root.
  if (!independentPreview && (scope.Length == 0 || !scope.All(Wire.Id) || scope.Distinct().Count() != scope.Length || !Wire.Id(root) || !scope.Contains(root) || (nextId != null && !Wire.Id(nextId)))) throw Wire.Invalid();
  var items = Items;
  if (items.Select(i => Wire.Text(i, "item_id")).Distinct().Count() != items.Length) throw Wire.Invalid();
  foreach (var item in items) WelvoroWord.Validate(item);
  // With CurrentIndex 2, three items and DisplayCount 1, this passes; with a null index, any
  // DisplayCount other than 0 fails.
  if (CurrentIndex is int current ? current < 0 || current >= items.Length || DisplayCount <= 0 : DisplayCount != 0) throw Wire.Invalid();
  // An empty batch needs no next id and reason "no_eligible_items" unless it is the preview; a
  // non-empty batch needs a next id and no reason.
  if (items.Length == 0 ? nextId != null || (reason != "no_eligible_items" && !independentPreview) : nextId == null || reason != null) throw Wire.Invalid();
  if (ProgressSequence < 0 || DisplayCount < 0 || DisplayCount > items.Length) throw Wire.Invalid();
  // A pending report must mirror this batch exactly: its revision, request id, index, sequence and
  // the id of the current item.
  if (PendingProgress is not null && (PendingProgress.SchemaVersion != 1 || string.IsNullOrWhiteSpace(PendingProgress.ReportId) || PendingProgress.SelectionRevision != Revision || PendingProgress.BatchRequestId != RequestId || PendingProgress.CurrentIndex != CurrentIndex || PendingProgress.ProgressSequence <= 0 || PendingProgress.ProgressSequence != ProgressSequence || PendingProgress.CurrentItemId != Wire.Text(Current!.Value, "item_id"))) throw Wire.Invalid(); }
 // The request keeps the current root and path.
 public object NextRequest(string id, string replayItemId = null) => new { schema_version = 1, request_id = id, selection_revision = Revision, scope_path_item_ids = Wire.Get(Response, "scope_path_item_ids"), scope_root_item_id = Wire.OptionalText(Response, "scope_root_item_id"), next_item_id = replayItemId ?? Wire.OptionalText(Response, "next_item_id") };
 // A move gives a new copy at the given index, with the next sequence and its pending progress report.
 public WelvoroBatch Move(int index, int count) { Validate(); if (index < 0 || index >= Items.Length || ProgressSequence == long.MaxValue) throw Wire.Invalid(); var sequence = ProgressSequence + 1; var next = this with { CurrentIndex = index, DisplayCount = count, ProgressSequence = sequence }; next = next with { PendingProgress = new(1, Guid.NewGuid().ToString(), Revision, RequestId, Wire.Text(Items[index], "item_id"), index, sequence) }; next.Validate(); return next; }
 // The current playback is laid over the home data under "playback"; the home object itself is kept as sent.
 public static JsonNode Overlay(JsonElement home, WelvoroBatch? batch, bool paused, string syncState) { var node = JsonNode.Parse(home.GetRawText()) as JsonObject ?? throw Wire.Invalid(); node["playback"] = new JsonObject { ["current_item"] = batch?.Current is JsonElement item ? JsonNode.Parse(item.GetRawText()) : null, ["current_index"] = batch?.CurrentIndex, ["display_count"] = batch?.DisplayCount ?? 0, ["paused"] = paused, ["sync_state"] = syncState }; return node; } }
