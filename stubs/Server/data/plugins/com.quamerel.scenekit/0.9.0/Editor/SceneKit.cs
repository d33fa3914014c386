// Scene Kit 0.9.0
