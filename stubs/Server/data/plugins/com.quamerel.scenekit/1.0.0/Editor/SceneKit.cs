// Scene Kit 1.0.0
