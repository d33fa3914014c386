// Core Lib 1.0.0
