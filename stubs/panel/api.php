<?php
// Stands in for the web panel's api.php (not in this project), with only what the agent calls:
// GET ?action=agent_tasks gives the interval and the devices; POST agent_report stores each
// device's status, latency and time, adds discovered MACs that no device has, and counts them.
require __DIR__ . '/state.php';

header('Content-Type: application/json; charset=utf-8');
$state = panel_load();

if ($_SERVER['REQUEST_METHOD'] === 'GET' && ($_GET['action'] ?? '') === 'agent_tasks') {
    $devices = [];
    foreach ($state['devices'] as $d) {
        $devices[] = ['id' => (int)$d['id'], 'name' => (string)($d['name'] ?? ''),
            'ip_address' => (string)($d['ip_address'] ?? ''), 'mac_address' => (string)($d['mac_address'] ?? '')];
    }
    echo json_encode(['interval' => (int)$state['interval'], 'devices' => $devices], JSON_UNESCAPED_SLASHES | JSON_UNESCAPED_UNICODE);
    exit;
}

$body = json_decode(file_get_contents('php://input'), true);
if ($_SERVER['REQUEST_METHOD'] !== 'POST' || !is_array($body) || ($body['action'] ?? '') !== 'agent_report') {
    http_response_code(400);
    echo json_encode(['success' => false]);
    exit;
}

$now = date('Y-m-d H:i:s');
foreach ($body['reports'] ?? [] as $r) {
    foreach ($state['devices'] as &$d) {
        if ((int)$d['id'] === (int)$r['id']) {
            $d['status'] = $r['status'];
            $d['latency'] = $r['latency'];
            $d['last_report'] = $now;
        }
    }
    unset($d);
}

$mac = function ($m) { return strtoupper(str_replace('-', ':', (string)$m)); };
$new = 0;
foreach ($body['discovered'] ?? [] as $x) {
    if (in_array($mac($x['mac']), array_map($mac, array_column($state['devices'], 'mac_address')), true)) continue;
    $id = max(array_merge([0], array_column($state['devices'], 'id'))) + 1;
    $state['devices'][] = ['id' => $id, 'name' => 'Cihaz ' . $x['ip'] . ' (' . $x['mac'] . ')',
        'ip_address' => $x['ip'], 'mac_address' => $x['mac']];
    $new++;
}

panel_save($state);
echo json_encode(['success' => true, 'new_devices' => $new]);
