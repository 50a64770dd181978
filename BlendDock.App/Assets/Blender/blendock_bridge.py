"""BlenDock session bridge: Blender runs this script at every launch BlenDock starts.

BlenDock passes three environment variables:
  BLENDDOCK_SESSION_PATH           the session file, <id>.json, that this script writes
  BLENDDOCK_SESSION_TOKEN          the launch's token, written back so BlenDock trusts the file
  BLENDDOCK_VIEWPORT_PREVIEW_PATH  where a viewport picture, <id>.viewport.png, goes after a save

Every write atomically replaces the session file with
  {"schema": 1, "token": ..., "process_id": ..., "sequence": n, "file_path": ..., "event": ...}
where sequence grows with each write and event is "load" (another file was opened), "save" (the
file was saved, perhaps under a new path) or "preview" (a viewport picture of the saved file is
ready). Without the variables the script does nothing.
"""

import json
import os

import bpy

SCHEMA = 1

_session_path = os.environ.get("BLENDDOCK_SESSION_PATH", "")
_token = os.environ.get("BLENDDOCK_SESSION_TOKEN", "")
_preview_path = os.environ.get("BLENDDOCK_VIEWPORT_PREVIEW_PATH", "")
_sequence = 0


def _replace(partial, target):
    """Moves a finished file into place; a failure leaves no partial file behind."""
    try:
        os.replace(partial, target)
        return True
    except OSError:
        try:
            os.remove(partial)
        except OSError:
            pass
        return False


def _write_state(event):
    global _sequence
    _sequence += 1
    state = {
        "schema": SCHEMA,
        "token": _token,
        "process_id": os.getpid(),
        "sequence": _sequence,
        "file_path": bpy.data.filepath,
        "event": event,
    }
    partial = "%s.partial-%d-%d" % (_session_path, os.getpid(), _sequence)
    try:
        with open(partial, "w", encoding="utf-8") as stream:
            json.dump(state, stream)
    except OSError:
        return False
    return _replace(partial, _session_path)


def _largest_view_3d():
    """The biggest 3D viewport across the open windows, as (window, area, region), or None."""
    best = None
    for window in bpy.context.window_manager.windows:
        for area in window.screen.areas:
            if area.type != "VIEW_3D":
                continue
            region = next((item for item in area.regions if item.type == "WINDOW"), None)
            if region is not None and (best is None or area.width * area.height > best[1].width * best[1].height):
                best = (window, area, region)
    return best


def _capture_preview():
    """Timer callback: saves a picture of the viewport, then reports it. Runs once."""
    target = _largest_view_3d()
    if target is None or not hasattr(bpy.context, "temp_override"):
        return None
    window, area, region = target
    partial = "%s.partial-%d.png" % (_preview_path, os.getpid())
    try:
        with bpy.context.temp_override(window=window, area=area, region=region):
            bpy.ops.screen.screenshot_area(filepath=partial)
    except (RuntimeError, TypeError):
        return None
    if os.path.isfile(partial) and _replace(partial, _preview_path):
        _write_state("preview")
    return None


@bpy.app.handlers.persistent
def blenddock_save_post(*_arguments):
    _write_state("save")
    # Operators can't run inside a save handler, and a background Blender has no viewport.
    if _preview_path and not bpy.app.background:
        bpy.app.timers.register(_capture_preview, first_interval=0.2)


@bpy.app.handlers.persistent
def blenddock_load_post(*_arguments):
    _write_state("load")


def register():
    if not (_session_path and _token):
        return
    for handlers, handler in (
        (bpy.app.handlers.save_post, blenddock_save_post),
        (bpy.app.handlers.load_post, blenddock_load_post),
    ):
        # A handler left by an earlier run of this script is replaced, not doubled.
        for existing in [item for item in handlers if getattr(item, "__name__", "") == handler.__name__]:
            handlers.remove(existing)
        handlers.append(handler)


register()
