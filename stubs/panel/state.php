<?php
// Stands in for the web panel that the agent talks to (not in this project): the state that
// api.php and index.php share, one JSON file {"interval":N,"devices":[...]} at PANEL_STATE.
function panel_state_path()
{
    return getenv('PANEL_STATE') ?: sys_get_temp_dir() . '/beldelix_panel.json';
}

function panel_load()
{
    $path = panel_state_path();
    $state = is_file($path) ? json_decode(file_get_contents($path), true) : null;
    return (is_array($state) ? $state : []) + ['interval' => 30, 'devices' => []];
}

function panel_save($state)
{
    file_put_contents(panel_state_path(), json_encode($state, JSON_PRETTY_PRINT | JSON_UNESCAPED_SLASHES | JSON_UNESCAPED_UNICODE), LOCK_EX);
}
