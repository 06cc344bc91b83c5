<?php
// Stands in for the web panel's page (not in this project): the devices as a plain HTML table.
require __DIR__ . '/state.php';
$e = function ($v) { return htmlspecialchars((string)$v); };
?>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8"><title>Cihazlar</title></head>
<body>
<table border="1">
<tr><th>Ad</th><th>IP</th><th>MAC</th><th>Durum</th><th>Gecikme (ms)</th><th>Son Rapor</th></tr>
<?php foreach (panel_load()['devices'] as $d): ?>
<tr><td><?= $e($d['name'] ?? '') ?></td><td><?= $e($d['ip_address'] ?? '') ?></td><td><?= $e($d['mac_address'] ?? '') ?></td><td><?= $e($d['status'] ?? '') ?></td><td><?= $e($d['latency'] ?? '') ?></td><td><?= $e($d['last_report'] ?? '') ?></td></tr>
<?php endforeach; ?>
</table>
</body>
</html>
